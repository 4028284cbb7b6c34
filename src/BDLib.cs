/*
 * Database helper shared by CtlSejDgf and MCOPubRules, on SQLite through Mono.Data.Sqlite. Each call
 * opens its own connection from the connection string given to the constructor and closes it
 * before returning.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace QUATEVIA.API.PP.UTILS.BD
{
    public class BDLib
    {
        #region Decl Variables

        private string cnxstr;

        #endregion

        #region Constructors

        public BDLib(string ConnectionString)
        {
            cnxstr = ConnectionString;
        }

        #endregion

        #region Member Méthodes

        /// <summary>
        /// Exécution d'une requête action. Returns the number of rows touched, or -1 when the query
        /// fails: dropping a table that does not exist yet is not an error for the callers.
        /// </summary>
        public int doREQ_ACT(string Requete)
        {
            using (SqliteConnection cnx = new SqliteConnection(cnxstr))
            {
                cnx.Open();
                try
                {
                    return new SqliteCommand(Requete, cnx).ExecuteNonQuery();
                }
                catch (SqliteException)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Exécution d'une requête de sélection, ses lignes rendues dans une DataTable
        /// </summary>
        public DataTable doREQ_SEL(string Requete)
        {
            using (SqliteConnection cnx = new SqliteConnection(cnxstr))
            {
                cnx.Open();
                DataTable dtResult = new DataTable();
                dtResult.Load(new SqliteCommand(Requete, cnx).ExecuteReader());
                return dtResult;
            }
        }

        /// <summary>
        /// Importation d'un fichier ';' dans une nouvelle table, toutes colonnes TEXT. With header 1
        /// (the only value used) the first line holds the column names. An empty field is stored as
        /// NULL.
        /// </summary>
        public void ImporterFichier(string FileName, string TableName, int Header)
        {
            string[] lignes = File.ReadAllLines(FileName, Encoding.Default);
            string[] colonnes = lignes[0].Split(';');

            using (SqliteConnection cnx = new SqliteConnection(cnxstr))
            {
                cnx.Open();
                using (SqliteTransaction trans = cnx.BeginTransaction())
                {
                    string[] parametres = new string[colonnes.Length];
                    for (int i = 0; i < colonnes.Length; i++)
                    {
                        parametres[i] = "@p" + i;
                    }

                    new SqliteCommand("CREATE TABLE \"" + TableName + "\" (\"" + string.Join("\" TEXT, \"", colonnes) + "\" TEXT)", cnx, trans).ExecuteNonQuery();

                    SqliteCommand cmdInsert = new SqliteCommand("INSERT INTO \"" + TableName + "\" VALUES (" + string.Join(", ", parametres) + ")", cnx, trans);
                    for (int l = Header; l < lignes.Length; l++)
                    {
                        string[] valeurs = lignes[l].Split(';');
                        cmdInsert.Parameters.Clear();
                        for (int i = 0; i < colonnes.Length; i++)
                        {
                            cmdInsert.Parameters.AddWithValue(parametres[i], valeurs[i].Length == 0 ? (object)DBNull.Value : valeurs[i]);
                        }
                        cmdInsert.ExecuteNonQuery();
                    }

                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Vérifie l'existence d'une table
        /// </summary>
        public bool TableExists(string TableName)
        {
            using (SqliteConnection cnx = new SqliteConnection(cnxstr))
            {
                cnx.Open();
                SqliteCommand cmd = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE", cnx);
                cmd.Parameters.AddWithValue("@name", TableName);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        #endregion
    }

    /// <summary>
    /// ISNUMERIC(x) des requêtes de CtlSejDgf : 1 when x reads as a number, else 0 (NULL included).
    /// Mono.Data.Sqlite registers it on its own from its attribute.
    /// </summary>
    [SqliteFunction(Name = "ISNUMERIC", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class ISNUMERIC : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            double valeur;
            return double.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out valeur) ? 1 : 0;
        }
    }
}
