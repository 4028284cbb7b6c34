/*
 * Example start: runs the control on three stay files, then lists the reports.
 * Usage: Example.exe RSA ANO TRA FMTDIR WORKDIR LOGDIR DBFILE
 */
using System;
using System.IO;
using QUATEVIA.API.PP.MCO.GENRSA;

class Program
{
    static int Main(string[] args)
    {
        try
        {
            CtlSejDgf ctl = new CtlSejDgf();
            ctl.RSA_FileName = args[0];
            ctl.ANO_FileName = args[1];
            ctl.TRA_FileName = args[2];
            ctl.FormatDescDir = args[3];
            ctl.WorkingDirectory = args[4];
            ctl.LogDirectory = args[5];
            ctl.ConnectionString = "Data Source=" + args[6];
            ctl.ProcessControl();

            foreach (string report in Directory.GetFiles(ctl.LogDirectory))
            {
                Console.WriteLine(Path.GetFileName(report) + " : " + File.ReadAllLines(report).Length + " lignes");
            }
            return 0;
        }
        catch (Exception Ex)
        {
            FileNotFoundException fnf = Ex as FileNotFoundException;
            Console.Error.WriteLine(fnf == null ? Ex.Message : Ex.Message + " " + fnf.FileName);
            return 1;
        }
    }
}
