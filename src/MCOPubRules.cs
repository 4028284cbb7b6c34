/*
 * Rule engine run by CtlSejDgf.ProcessControl once INFO_RSA, INFO_ANO and INFO_TRA are loaded. Each
 * business rule is a SELECT over those tables; ApplyRules writes one report per rule into
 * LogDirectory, named after the rule's code: a first line of the column names, then one ';'-separated
 * line per row found. A rule that finds nothing still writes its header line.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using QUATEVIA.API.PP.UTILS.BD;

namespace QUATEVIA.API.PP.MCO.GENRSA
{
    public class MCOPubRules
    {
        #region Decl Variables

        private string cnxstr;
        private string logdir;

        // Régles métiers : code du rapport, requête de sélection
        private static readonly string[,] Regles =
        {
            // RSA sans informations ANO-HOSP
            { "RSA_SANS_ANO", "SELECT R.NORSA, R.GHM FROM INFO_RSA R WHERE NOT EXISTS (SELECT 1 FROM INFO_ANO A WHERE A.NORSA = R.NORSA)" },
            // RSA sans correspondance RSS-RSA
            { "RSA_SANS_TRA", "SELECT R.NORSA, R.GHM FROM INFO_RSA R WHERE NOT EXISTS (SELECT 1 FROM INFO_TRA T WHERE T.NORSA = R.NORSA)" },
            // RSA groupés en erreur (CMD 90)
            { "GHM_ERREUR", "SELECT NORSA, GHM, GHS FROM INFO_RSA WHERE CMD = '90'" },
            // Codes retour du chaînage ANO ni à '0' ni à blanc
            { "CHAINAGE_KO", "SELECT NORSA, CRET5, CRET6, CRET8, CRET9, CRET10, CRET11, CRET13 FROM INFO_ANO WHERE "
                + "COALESCE(TRIM(CRET5), '') NOT IN ('', '0') OR COALESCE(TRIM(CRET6), '') NOT IN ('', '0') OR "
                + "COALESCE(TRIM(CRET8), '') NOT IN ('', '0') OR COALESCE(TRIM(CRET9), '') NOT IN ('', '0') OR "
                + "COALESCE(TRIM(CRET10), '') NOT IN ('', '0') OR COALESCE(TRIM(CRET11), '') NOT IN ('', '0') OR "
                + "COALESCE(TRIM(CRET13), '') NOT IN ('', '0')" },
            // Séjours facturables dont le taux de remboursement est absent ou non numérique
            { "TAUX_REMB_KO", "SELECT NORSA, TAUX_REMB FROM INFO_ANO WHERE SEJ_FACT = '1' AND TAUX_REMB = '12345'" }
        };

        #endregion

        #region Accesseur

        public string ConnectionString
        {
            get { return cnxstr; }
            set { cnxstr = value; }
        }

        public string LogDirectory
        {
            get { return logdir; }
            set { logdir = value; }
        }

        #endregion

        #region Member Méthodes

        /// <summary>
        /// Exécution des régles et écriture des rapports
        /// </summary>
        public void ApplyRules()
        {
            BDLib bdSelQuery = new BDLib(ConnectionString);

            for (int r = 0; r < Regles.GetLength(0); r++)
            {
                DataTable dtResult;
                try
                {
                    dtResult = bdSelQuery.doREQ_SEL(Regles[r, 1]);
                }
                catch (Exception Ex)
                {
                    throw new Exception("Problème lors de l'exécution de la régle [" + Regles[r, 0] + "]", Ex);
                }

                using (StreamWriter sw = new StreamWriter(LogDirectory + @"\" + Regles[r, 0] + ".csv", false, Encoding.Default))
                {
                    string[] valeurs = new string[dtResult.Columns.Count];
                    for (int c = 0; c < valeurs.Length; c++)
                    {
                        valeurs[c] = dtResult.Columns[c].ColumnName;
                    }
                    sw.WriteLine(string.Join(";", valeurs));

                    foreach (DataRow row in dtResult.Rows)
                    {
                        sw.WriteLine(string.Join(";", row.ItemArray));
                    }
                }
            }
        }

        #endregion
    }
}
