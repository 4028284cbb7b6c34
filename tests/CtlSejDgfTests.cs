/*
 * Runs CtlSejDgf.ProcessControl end to end on small fixed-width RSA, ANO and TRA files written
 * into a random temporary directory, then checks the SQLite base through BDLib and reads the rule
 * reports. Each test gets its own directory from an instance field, since xUnit builds a new class
 * instance per test, and Dispose deletes that directory afterwards. The line builders below set
 * the field positions that the tests depend on.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using QUATEVIA.API.PP.MCO.GENRSA;
using QUATEVIA.API.PP.UTILS.BD;
using Xunit;

public class CtlSejDgfTests : IDisposable
{
    private static readonly string FmtDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/fmt"));
    /// <summary>
    /// Thirteen '0' characters, one per return code CRET1 to CRET13, so CHAINAGE_KO finds nothing
    /// for the stay.
    /// </summary>
    private const string CretOk = "0000000000000";
    /// <summary>
    /// The path only; it is created in Control or by the test itself.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    // NORSA MOISOR DSTOT GHM GHS TYPSEJ TYPORG: 28 characters
    private static string Rsa(string norsa, string ghm, string typsej) => norsa + "01" + "0003" + ghm + "1234" + typsej + "A";

    // NORSA CRET1..CRET13 EXOTM EXOFJ NATASS SEJ_FACT, TAUX_REMB at 102
    private static string Ano(string norsa, string crets, string taux) => (norsa + crets + "00" + "XX" + "1").PadRight(101) + taux;

    /// <summary>
    /// Gives 20 characters, NORSA first, the only field the rules join on.
    /// </summary>
    private static string Tra(string norsa) => norsa + "R" + norsa.Substring(1);

    /// <summary>
    /// Writes the three input files and returns a configured control without running it.
    /// </summary>
    private CtlSejDgf Control(string[] rsa, string[] ano, string[] tra)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "rsa.txt"), rsa);
        File.WriteAllLines(Path.Combine(dir, "ano.txt"), ano);
        File.WriteAllLines(Path.Combine(dir, "tra.txt"), tra);
        return new CtlSejDgf
        {
            RSA_FileName = Path.Combine(dir, "rsa.txt"),
            ANO_FileName = Path.Combine(dir, "ano.txt"),
            TRA_FileName = Path.Combine(dir, "tra.txt"),
            FormatDescDir = FmtDir,
            WorkingDirectory = Path.Combine(dir, "wk"),
            LogDirectory = Path.Combine(dir, "log"),
            ConnectionString = "Data Source=" + Path.Combine(dir, "base.db")
        };
    }

    /// <summary>
    /// Opens a fresh BDLib on the test's base and returns the first column as strings, so COUNT(*)
    /// comes back as "19".
    /// </summary>
    private string[] Column(string sql) =>
        new BDLib("Data Source=" + Path.Combine(dir, "base.db")).doREQ_SEL(sql).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToArray();

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ProcessControl_Loads_The_Files_Applies_Defaults_And_Reruns()
    {
        // Stay 1's ANO line is trimmed to 28 characters, so it has no TAUX_REMB field at all; stay
        // 2 has a blank TYPSEJ.
        CtlSejDgf ctl = Control(
            new[] { Rsa("0000000001", "05C03A", "1"), Rsa("0000000002", "05C03A", " "), Rsa("0000000003", "05C03A", "1") },
            new[] { Ano("0000000001", CretOk, "").TrimEnd(), Ano("0000000002", CretOk, "AB1CD"), Ano("0000000003", CretOk, "00100") },
            new[] { Tra("0000000001"), Tra("0000000002"), Tra("0000000003") });

        ctl.ProcessControl();

        string[] stays = { "0000000001", "0000000002", "0000000003" };
        Assert.Equal(stays, Column("SELECT NORSA FROM INFO_RSA ORDER BY NORSA"));
        Assert.Equal(stays, Column("SELECT NORSA FROM INFO_ANO ORDER BY NORSA"));
        Assert.Equal(stays, Column("SELECT NORSA FROM INFO_TRA ORDER BY NORSA"));
        Assert.Equal(new[] { "1", "X", "1" }, Column("SELECT TYPSEJ FROM INFO_RSA ORDER BY NORSA"));
        // Both the missing rate (stay 1) and the non-numeric "AB1CD" (stay 2) are replaced by
        // "12345"; the numeric "00100" is kept.
        Assert.Equal(new[] { "12345", "12345", "00100" }, Column("SELECT TAUX_REMB FROM INFO_ANO ORDER BY NORSA"));
        // The intermediate info_*.txt files must be gone from the working directory once loading
        // ends.
        Assert.Empty(Directory.GetFiles(ctl.WorkingDirectory, "info_*.txt"));

        File.WriteAllLines(ctl.RSA_FileName, new[] { Rsa("0000000009", "05C03A", "1") });
        File.WriteAllLines(ctl.ANO_FileName, new[] { Ano("0000000009", CretOk, "00100") });
        File.WriteAllLines(ctl.TRA_FileName, new[] { Tra("0000000009") });

        ctl.ProcessControl();

        // A rerun replaces the tables' contents rather than appending to them.
        Assert.Equal(new[] { "0000000009" }, Column("SELECT NORSA FROM INFO_RSA"));
        Assert.Equal(new[] { "0000000009" }, Column("SELECT NORSA FROM INFO_ANO"));
        Assert.Equal(new[] { "0000000009" }, Column("SELECT NORSA FROM INFO_TRA"));
        // Taken after the rerun, so rebuilding the tables must not add indexes on top of those
        // from the first run.
        Assert.Equal(new[] { "19" }, Column("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index'"));
    }

    [Fact]
    public void ProcessControl_Writes_One_Report_Per_Rule()
    {
        // Stays 1 to 5 each break one rule, in the order of the codes below; stay 6 breaks none.
        CtlSejDgf ctl = Control(
            new[] { Rsa("0000000001", "05C03A", "1"), Rsa("0000000002", "05C03A", "1"), Rsa("0000000003", "90Z00Z", "1"),
                    Rsa("0000000004", "05C03A", "1"), Rsa("0000000005", "05C03A", "1"), Rsa("0000000006", "05C03A", "1") },
            new[] { Ano("0000000002", CretOk, "00100"), Ano("0000000003", CretOk, "00100"), Ano("0000000004", "0000100000000", "00100"),
                    Ano("0000000005", CretOk, "ABCDE"), Ano("0000000006", CretOk, "00100") },
            new[] { Tra("0000000001"), Tra("0000000003"), Tra("0000000004"), Tra("0000000005"), Tra("0000000006") });

        // Stay 1 has no ANO line, stay 2 has no TRA line, stay 3 has GHM 90Z00Z, stay 4 has a '1'
        // at CRET5, and stay 5's "ABCDE" rate becomes "12345".
        ctl.ProcessControl();

        string[] codes = { "RSA_SANS_ANO", "RSA_SANS_TRA", "GHM_ERREUR", "CHAINAGE_KO", "TAUX_REMB_KO" };
        for (int i = 0; i < codes.Length; i++)
        {
            string[] lines = File.ReadAllLines(Path.Combine(ctl.LogDirectory, codes[i] + ".csv"));
            // The header line plus exactly one offending stay.
            Assert.Equal(2, lines.Length);
            // Builds NORSA 0000000001 to 0000000005 from i, which works only while i + 1 is a
            // single digit.
            Assert.StartsWith("000000000" + (i + 1) + ";", lines[1]);
        }
    }

    [Fact]
    public void ProcessControl_Rejects_Missing_Inputs_And_Short_RSA_Lines()
    {
        // The line is cut to 27 of its 28 characters.
        CtlSejDgf ctl = Control(new[] { Rsa("0000000001", "05C03A", "1").Substring(0, 27) },
            new[] { Ano("0000000001", CretOk, "00100") }, new[] { Tra("0000000001") });
        string rsa = ctl.RSA_FileName;

        // Each bad setting is tried alone while the short line is already present, so the file and
        // format directory checks must run before the RSA lines are read.
        ctl.RSA_FileName = rsa + ".absent";
        Assert.Equal(ctl.RSA_FileName, Assert.Throws<FileNotFoundException>(() => ctl.ProcessControl()).FileName);

        ctl.RSA_FileName = rsa;
        ctl.FormatDescDir = FmtDir + ".absent";
        Assert.Throws<DirectoryNotFoundException>(() => ctl.ProcessControl());

        ctl.FormatDescDir = FmtDir;
        Assert.Equal("Problème lors de la récupération des informations du RSA", Assert.Throws<Exception>(() => ctl.ProcessControl()).Message);
        // A rejected RSA file leaves no INFO_RSA table behind.
        Assert.Equal(new[] { "0" }, Column("SELECT COUNT(*) FROM sqlite_master WHERE name = 'INFO_RSA'"));
    }

    [Fact]
    public void ApplyRules_Names_The_Rule_Whose_Query_Fails()
    {
        Directory.CreateDirectory(dir);
        // No tables exist, so the first rule's query fails on INFO_RSA, and its code appears in
        // the wrapped message.
        MCOPubRules rules = new MCOPubRules { ConnectionString = "Data Source=" + Path.Combine(dir, "base.db"), LogDirectory = dir };

        Assert.Contains("[RSA_SANS_ANO]", Assert.Throws<Exception>(() => rules.ApplyRules()).Message);
    }
}
