/*
 * Checks that the three input files and the format folder exist, then loads each file into its own
 * database table and runs a rule engine over that database. ProcessControl is the only public
 * entry point. It calls Import2BD, which pads the ANO file with FormatANO, then converts and loads
 * the ANO, RSA and TRA files in turn with ImportFile, and finally fills defaults and builds
 * indexes in Init_Data_BD. All of these methods share WorkingDirectory as scratch space for
 * intermediate files and schema.ini. They also share ConnectionString for every query. Each of
 * them removes its own intermediate files afterwards.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using QUATEVIA.API.PP.UTILS.BD;
using System.Data.SqlClient;

namespace QUATEVIA.API.PP.MCO.GENRSA
{
    /// <summary>
    /// Every path property must be set before ProcessControl is called. Paths are built by
    /// appending a backslash and a name, so a WorkingDirectory of C:\wk yields C:\wk\info_rsa.txt.
    /// </summary>
    public class CtlSejDgf
    {
        #region Import/Decl Fonction externe

        /// <summary>
        /// Native converter: it takes the input file path, an output file name, an output folder
        /// and a format description path. ImportFile treats any non-zero return as a failed
        /// conversion.
        /// </summary>
        [DllImport("any2csv.dll", EntryPoint = "any2csv", CallingConvention = CallingConvention.Cdecl)]
        private static extern int any2csv(string sNomFicEnt, string sFicOut, string sNomRepOut, string sFic_Fmt);

        #endregion

        #region Decl Variables

        private string ficrsa;
        private string ficano;
        private string fictra;
        private string wksdir;
        private string logdir;
        private string cnxstr;
        private string fmtdir;

        #endregion

        #region Constructors

        /// <summary>
        /// All properties start empty. If ProcessControl runs before they are set, it fails at
        /// Directory.CreateDirectory, which rejects an empty path with ArgumentException.
        /// </summary>
        public CtlSejDgf()
        {
            RSA_FileName = string.Empty;
            ANO_FileName = string.Empty;
            TRA_FileName = string.Empty;
           
            //Le Répertoire de travail
            WorkingDirectory = string.Empty;
            LogDirectory = string.Empty;
            FormatDescDir = string.Empty;
            ConnectionString = string.Empty;

        }

        #endregion

        #region Accesseur

        public string LogDirectory
        {
            get { return logdir; }
            set { logdir = value; }
        }

        public string RSA_FileName
        {
            get { return ficrsa; }
            set { ficrsa = value; }
        }

        public string ANO_FileName
        {
            get { return ficano; }
            set { ficano = value; }
        }

        public string TRA_FileName
        {
            get { return fictra; }
            set { fictra = value; }
        }

        public string FormatDescDir
        {
            get { return fmtdir; }
            set { fmtdir = value; }
        }

        public string WorkingDirectory
        {
            get { return wksdir; }
            set { wksdir = value; }
        }

        public string ConnectionString
        {
            get { return cnxstr; }
            set { cnxstr = value; }
        }


        #endregion

        #region Member Méthodes

        /// <summary>
        /// Importation d'un fichier dans une table
        /// </summary>
        private void ImportFile(string File2Imp, string FileName, string TableName, string FmtName, string ErrorMessage)
        {
            try
            {
                // Leftovers from an earlier run are removed before conversion. File.Delete does
                // nothing when the file is absent, so a first run does not fail here.
                File.Delete(WorkingDirectory + @"\" + FileName);
                File.Delete(WorkingDirectory + @"\" + "schema.ini");

                // Action Query
                BDLib bdActQuery = new BDLib(ConnectionString);

                // Suppression de la table au cas ou elle existe toujours
                bdActQuery.doREQ_ACT("DROP TABLE " + TableName.ToUpper());


                // The converter writes FileName into WorkingDirectory, driven by the format file
                // found in FormatDescDir. On failure the caller's message is thrown, and the table
                // dropped just above stays absent.
                if (any2csv(File2Imp, FileName,
                    WorkingDirectory,
                    FormatDescDir + @"\" + FmtName) != 0)
                {
                    throw new Exception(ErrorMessage);
                }


                // Importation du fichier dans la base
                bdActQuery.ImporterFichier(WorkingDirectory + @"\" + FileName, TableName, 1);

                // The import result is confirmed by looking for the table under its upper-case
                // name. For example, INFO_ANO must exist after loading info_ano.txt, or the import
                // is reported as failed.
                if (!bdActQuery.TableExists(TableName.ToUpper()))
                {
                    throw new Exception("Problème lors de l'importation de la table [" + TableName.ToUpper() + "]");
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                // The converted file and schema.ini are removed whether the import succeeded or
                // threw, so the next ImportFile call starts from an empty slot.
                File.Delete(WorkingDirectory + @"\" + FileName);
                File.Delete(WorkingDirectory + @"\" + "schema.ini");
            }
        }

        /// <summary>
        /// Formate les fichiers pour lecture sous SQL
        /// </summary>
        private void FormatANO()
        {
            // Writes a padded copy of the ANO file into WorkingDirectory, and Import2BD passes
            // that copy to ImportFile. Encoding.Default is used on both sides so bytes keep the
            // same ANSI code page.
            string tmp_file = WorkingDirectory + @"\" + @"info_ano.tmp.txt";
            File.Delete(tmp_file);


            StreamReader srIn = new StreamReader(ANO_FileName, Encoding.Default);
            StreamWriter sw = null;

            try
            {
                sw = new StreamWriter(tmp_file, false, Encoding.Default);
                string ligne = string.Empty;

                while ((ligne = srIn.ReadLine()) != null)
                {
                    // PadRight only lengthens lines. An 80-character line gains 26 trailing
                    // spaces, while a line of 106 characters or more is written unchanged.
                    sw.WriteLine(ligne.PadRight(106));
                }


                srIn.Close();
                sw.Close();

            }
            catch (Exception Ex)
            {
                // The original exception is kept as the inner exception under an ANO-specific
                // message.
                throw new Exception("Problème lors du formatage de ANO-HOSP", Ex);
            }
            finally
            {
                // Close may run a second time here after the normal path; StreamReader and
                // StreamWriter accept repeated Close calls.
                if (srIn != null)
                {
                    srIn.Close();
                }

                if (sw != null)
                {
                    sw.Close();
                }
            }

        }

        /// <summary>
        /// Runs only after all three tables are loaded. It first replaces NULLs with fixed defaults
        /// in the columns used by the exclusion lists, then creates indexes, so each index is built
        /// over the final values.
        /// </summary>
        private void Init_Data_BD()
        {
            try
            {


                // Action Query
                BDLib bdActQuery = new BDLib(ConnectionString);


                //On inscrit des valeurs par défauts pour les listes d'exclusions
                bdActQuery.doREQ_ACT(@"UPDATE INFO_RSA SET DSTOT='0' WHERE DSTOT IS NULL");
                // TYPORG and TYPSEJ get 'X', while DSTOT and MOISOR get '0'.
                bdActQuery.doREQ_ACT(@"UPDATE INFO_RSA SET TYPORG='X' WHERE TYPORG IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_RSA SET TYPSEJ='X' WHERE TYPSEJ IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_RSA SET MOISOR='0' WHERE MOISOR IS NULL");


                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET CRET8=' ' WHERE CRET8 IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET CRET9=' ' WHERE CRET9 IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET CRET10=' ' WHERE CRET10 IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET CRET11=' ' WHERE CRET11 IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET CRET13=' ' WHERE CRET13 IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET EXOTM=' ' WHERE EXOTM IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET EXOFJ=' ' WHERE EXOFJ IS NULL");
                // NATASS gets two spaces, whereas the other INFO_ANO flag columns get a single
                // space.
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET NATASS='  ' WHERE NATASS IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET SEJ_FACT=' ' WHERE SEJ_FACT IS NULL");
                // Both NULL and non-numeric TAUX_REMB values receive the same fixed value. The
                // NULL update has to come first, because after both statements every TAUX_REMB
                // value passes ISNUMERIC.
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET TAUX_REMB='12345' WHERE TAUX_REMB IS NULL");
                bdActQuery.doREQ_ACT(@"UPDATE INFO_ANO SET TAUX_REMB='12345' WHERE NOT ISNUMERIC(TAUX_REMB)");


                // On crée des index pour améliore les perfs
                bdActQuery.doREQ_ACT("CREATE INDEX id1 ON INFO_RSA(NORSA)");
                // The index names are fixed, but ImportFile drops each table before loading it.
                // Their indexes go with the table, so a rerun does not collide with indexes from a
                // previous run.
                bdActQuery.doREQ_ACT("CREATE INDEX id2 ON INFO_RSA(CMD)");
                bdActQuery.doREQ_ACT("CREATE INDEX id3 ON INFO_RSA(GHM)");
                bdActQuery.doREQ_ACT("CREATE INDEX id4 ON INFO_RSA(GHS)");
                bdActQuery.doREQ_ACT("CREATE INDEX id5 ON INFO_RSA(TYPORG)");
                bdActQuery.doREQ_ACT("CREATE INDEX id6 ON INFO_RSA(TYPSEJ)");

                // On crée des index pour améliore les perfs
                bdActQuery.doREQ_ACT("CREATE INDEX ID7 ON INFO_ANO(NORSA)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID8 ON INFO_ANO(CRET5)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID9 ON INFO_ANO(CRET6)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID10 ON INFO_ANO(CRET8)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID11 ON INFO_ANO(CRET9)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID12 ON INFO_ANO(CRET11)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID13 ON INFO_ANO(CRET13)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID14 ON INFO_ANO(EXOTM)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID15 ON INFO_ANO(EXOFJ)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID16 ON INFO_ANO(SEJ_FACT)");
                bdActQuery.doREQ_ACT("CREATE INDEX id17 ON INFO_ANO(TAUX_REMB)");


                // INFO_TRA is indexed on both NORSA and NUMRSS.
                bdActQuery.doREQ_ACT("CREATE INDEX ID18 ON INFO_TRA(NORSA)");
                bdActQuery.doREQ_ACT("CREATE INDEX ID19 ON INFO_TRA(NUMRSS)");



            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// The order matters here. FormatANO must run before the ANO import because it creates
        /// info_ano.tmp.txt. Init_Data_BD must run last because it updates and indexes all three
        /// tables.
        /// </summary>
        private void Import2BD()
        {
            try
            {
                // Formattage du fichier ANO
                FormatANO();

                // On importe le fichier ANO reformatté
                ImportFile(WorkingDirectory + @"\info_ano.tmp.txt", "info_ano.txt", "INFO_ANO", "info_ano.fmt",
                              "Problème lors de la récupération des informations de ANO-HOSP");


                ImportFile(RSA_FileName, "info_rsa.txt", "INFO_RSA", "info_rsa.fmt",
                              "Problème lors de la récupération des informations du RSA");


                ImportFile(TRA_FileName, "info_tra.txt", "INFO_TRA", "info_tra.fmt",
                              "Problème lors de la récupération des informations de correspondance RSS-RSA");


                Init_Data_BD();


            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                //Nettoyage des fichiers temporaires
                File.Delete(WorkingDirectory + @"\info_rsa.txt");
                // Cleanup runs on success or failure. Missing files are ignored, and
                // WorkingDirectory already exists because ProcessControl creates it first.
                File.Delete(WorkingDirectory + @"\info_tra.txt");
                File.Delete(WorkingDirectory + @"\info_ano.txt");
                File.Delete(WorkingDirectory + @"\info_ano.tmp.txt");
                File.Delete(WorkingDirectory + @"\tra_corr.txt.srt");
            }

        }

        /// <summary>
        /// Processus global du controle
        /// </summary>
        public void ProcessControl()
        {
            // Creates the folders, then checks every input before any database work. Since
            // ImportFile drops tables before loading, a missing file therefore fails here and
            // leaves the existing tables untouched.
            try
            {
                // Si le répertoire de travail n'existe pas, on le crée
                if (!Directory.Exists(WorkingDirectory))
                {
                    Directory.CreateDirectory(WorkingDirectory);
                }

                // Si le répertoire des Logs n'existe pas, on le crée
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                //Vérif du fichier RSA
                if (!File.Exists(RSA_FileName))
                {
                    // FileNotFoundException carries the offending path in its FileName property
                    // for the caller.
                    throw new FileNotFoundException("Fichier de RSA inexistant !", RSA_FileName);
                }

                //Vérif du fichier ANO_HOPITAL
                if (!File.Exists(ANO_FileName))
                {
                    throw new FileNotFoundException("Fichier ANO-HOSP inexistant !", ANO_FileName);
                }

                //Vérif du fichier TRA correspondance RSS-RSA
                if (!File.Exists(TRA_FileName))
                {
                    throw new FileNotFoundException("Fichier de correspondance TRA inexistant !", TRA_FileName);
                }

                //Vérif du dossier descriptif des formats
                if (!Directory.Exists(FormatDescDir))
                {
                    // Unlike the file checks, this exception does not include the missing folder's
                    // path.
                    throw new DirectoryNotFoundException("Dossier de description de formats inexistant !");
                }


                // Acquisition des données
                Import2BD();

                //Lancement du processus de controle par les régles métiers
                MCOPubRules Ctrle = new MCOPubRules();

                // Spécification de la source d'informations à controler
                Ctrle.ConnectionString = ConnectionString;
                
                // Spécification du répertoire pour les rapports
                Ctrle.LogDirectory = LogDirectory;

                // Exécution des régles
                Ctrle.ApplyRules();

            }
            catch (Exception Ex)
            {
                // Every failure, from a missing input to a rule error, is rethrown to the caller
                // of ProcessControl.
                throw Ex;
            }
        }



        #endregion
    }
}
