using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Data;

namespace FromTSV2SQL
{
    public class Program
    {
        public static string pathAndFileName = "D:\\Temp\\dest\\dbSNPAnnotated-HG00733-200-37-ASM.tsv";
        public static string DATA_SERVER = "dbserver.example\\MSSQLSERVER2012";
        public static string DATABASE = "SNP_DB";

        /// <summary>
        /// Shared across calls. InsertRows replaces both on every batch, so they only ever hold the
        /// latest batch.
        /// </summary>
        public static DataRow dr;
        public static DataTable listRows;
        
        static void Main(string[] args)
        {
            // Optional arguments: the first replaces the input file path and the second the
            // server. The database name stays fixed.
            if (args.Count() > 0)
                pathAndFileName = args[0];
            if (args.Count() > 1)
                DATA_SERVER = args[1];
            List<DBRecord> records = new List<DBRecord>();
            int insertRowNumber = 100000;
            DBRecord oneRecord;
            FileInfo textFileInfo = new FileInfo(pathAndFileName);
            StreamReader streamReader = textFileInfo.OpenText();
            string[] oneRowValues;
            int counter = 0;
            while (!streamReader.EndOfStream)
            {
                string thisRow = streamReader.ReadLine();
                // Splitting uses the tab alone, with no quoting, so a value that contains a tab
                // becomes two fields and shifts the rest of the line.
                oneRowValues = thisRow.Split(new char[]{'\t'} );
                oneRecord = new DBRecord();
                // Assign the proper values to the record fields
                if (oneRowValues.Count() > 0)
                    oneRecord.DbSnpId = oneRowValues[0];
                if (oneRowValues.Count() > 1)
                    oneRecord.Alleles = oneRowValues[1];
                if (oneRowValues.Count() > 2)
                    oneRecord.Chromosome = oneRowValues[2];
                if (oneRowValues.Count() > 3)
                    oneRecord.Begin = oneRowValues[3];
                if (oneRowValues.Count() > 4)
                    oneRecord.End = oneRowValues[4];
                if (oneRowValues.Count() > 5)
                    oneRecord.Reference = oneRowValues[5];
                if (oneRowValues.Count() > 6)
                    oneRecord.AlleleAGenotype = oneRowValues[6];
                if (oneRowValues.Count() > 7)
                    oneRecord.AlleleBGenotype = oneRowValues[7];
                if (oneRowValues.Count() > 8)
                    oneRecord.Loci = oneRowValues[8];
                if (oneRowValues.Count() > 9)
                    oneRecord.Zygosity = oneRowValues[9];
                if (oneRowValues.Count() > 10)
                    oneRecord.VarTypeA = oneRowValues[10];
                if (oneRowValues.Count() > 11)
                    oneRecord.HapA = oneRowValues[11];
                if (oneRowValues.Count() > 12)
                    oneRecord.VarScoreVAFA = oneRowValues[12];
                if (oneRowValues.Count() > 13)
                    oneRecord.VarScoreEAFA = oneRowValues[13];
                if (oneRowValues.Count() > 14)
                    oneRecord.ChromosomeA = oneRowValues[14];
                if (oneRowValues.Count() > 15)
                    oneRecord.BeginA = oneRowValues[15];
                if (oneRowValues.Count() > 16)
                    oneRecord.EndA = oneRowValues[16];
                if (oneRowValues.Count() > 17)
                    oneRecord.VarTypeB = oneRowValues[17];
                if (oneRowValues.Count() > 18)
                    oneRecord.HapB = oneRowValues[18];
                if (oneRowValues.Count() > 19)
                    oneRecord.VarScoreVAFB = oneRowValues[19];
                if (oneRowValues.Count() > 20)
                    oneRecord.VarScoreEAFB = oneRowValues[20];
                if (oneRowValues.Count() > 21)
                    oneRecord.ChromosomeB = oneRowValues[21];
                if (oneRowValues.Count() > 22)
                    oneRecord.BeginB = oneRowValues[22];
                if (oneRowValues.Count() > 23)
                    oneRecord.EndB = oneRowValues[23];
                if (oneRowValues.Count() > 24)
                    oneRecord.ThousandGenomesProjectMinorAllele = oneRowValues[24];
                if (oneRowValues.Count() > 25)
                    oneRecord.ThousandGenomesProjectMAF = oneRowValues[25];

                records.Add(oneRecord);
                counter++;
                // Rows are sent in batches of insertRowNumber. With 250000 lines, two batches of
                // 100000 go out here and the remaining 50000 go out after the loop.
                if (counter == insertRowNumber)
                {
                    InsertRows(records);
                    counter = 0;
                    records = new List<DBRecord>();
                }
            }

            // Sends the last partial batch. An empty file sends nothing and never opens a
            // connection.
            if (records.Count > 0)
                InsertRows(records);

            streamReader.Close();
        }

        /// <summary>
        /// Copies one batch into dbo.SNPTable with SqlBulkCopy. Every value is sent as a string, so
        /// the destination columns must accept conversion from text.
        /// </summary>
        public static void InsertRows(List<DBRecord> records)
        {
            // The table is rebuilt for every batch. SqlBulkCopy is given no ColumnMappings, so it
            // maps these columns to dbo.SNPTable by position, not by name. The order of the Add
            // calls must match the table's column order. Inserting or reordering one column shifts
            // every later value into the wrong destination column.
            listRows = new DataTable();
            listRows.Columns.Add("dbSnpId", typeof(string));
            listRows.Columns.Add("alleles", typeof(string));
            listRows.Columns.Add("chromosome", typeof(string));
            listRows.Columns.Add("begin", typeof(string));
            listRows.Columns.Add("end", typeof(string));
            listRows.Columns.Add("reference", typeof(string));
            listRows.Columns.Add("alleleAGenotype", typeof(string));
            listRows.Columns.Add("alleleBGenotype", typeof(string));
            listRows.Columns.Add("loci", typeof(string));
            listRows.Columns.Add("zygosity", typeof(string));
            listRows.Columns.Add("varTypeA", typeof(string));
            listRows.Columns.Add("hapA", typeof(string));
            listRows.Columns.Add("varScoreVAFA", typeof(string));
            listRows.Columns.Add("varScoreEAFA", typeof(string));
            listRows.Columns.Add("chromosomeA", typeof(string));
            listRows.Columns.Add("beginA", typeof(string));
            listRows.Columns.Add("endA", typeof(string));
            listRows.Columns.Add("varTypeB", typeof(string));
            listRows.Columns.Add("hapB", typeof(string));
            listRows.Columns.Add("varScoreVAFB", typeof(string));
            listRows.Columns.Add("varScoreEAFB", typeof(string));
            listRows.Columns.Add("chromosomeB", typeof(string));
            listRows.Columns.Add("beginB", typeof(string));
            listRows.Columns.Add("endB", typeof(string));
            // This name is never compared with the destination table, because mapping is by
            // position. It only has to agree with the key used when the row is filled below.
            listRows.Columns.Add("SThousandGenomesProjectMinorAllelenpId", typeof(string));
            listRows.Columns.Add("ThousandGenomesProjectMAF", typeof(string));

            foreach (DBRecord onerecord in records)
            {
                dr = listRows.NewRow();
                dr["dbSnpId"] = onerecord.DbSnpId.ToString();
                dr["alleles"] = onerecord.Alleles.ToString();
                dr["chromosome"] = onerecord.Chromosome.ToString();
                dr["begin"] = onerecord.Begin.ToString();
                dr["end"] = onerecord.End.ToString();
                dr["reference"] = onerecord.Reference.ToString();
                dr["alleleAGenotype"] = onerecord.AlleleAGenotype.ToString();
                dr["alleleBGenotype"] = onerecord.AlleleBGenotype.ToString();
                dr["loci"] = onerecord.Loci.ToString();
                dr["zygosity"] = onerecord.Zygosity.ToString();
                dr["varTypeA"] = onerecord.VarTypeA.ToString();
                dr["hapA"] = onerecord.HapA.ToString();
                dr["varScoreVAFA"] = onerecord.VarScoreVAFA.ToString();
                dr["varScoreEAFA"] = onerecord.VarScoreEAFA.ToString();
                dr["chromosomeA"] = onerecord.ChromosomeA.ToString();
                dr["beginA"] = onerecord.BeginA.ToString();
                dr["endA"] = onerecord.EndA.ToString();
                dr["varTypeB"] = onerecord.VarTypeB.ToString();
                dr["hapB"] = onerecord.HapB.ToString();
                dr["varScoreVAFB"] = onerecord.VarScoreVAFB.ToString();
                dr["varScoreEAFB"] = onerecord.VarScoreEAFB.ToString();
                dr["chromosomeB"] = onerecord.ChromosomeB.ToString();
                dr["beginB"] = onerecord.BeginB.ToString();
                dr["endB"] = onerecord.EndB.ToString();
                dr["SThousandGenomesProjectMinorAllelenpId"] = onerecord.ThousandGenomesProjectMinorAllele.ToString();
                dr["ThousandGenomesProjectMAF"] = onerecord.ThousandGenomesProjectMAF.ToString();

                listRows.Rows.Add(dr);
            }  



            // Each batch opens its own connection using the Windows credentials of the running
            // process. A connection timeout of 0 waits for the server without limit.
            using (SqlConnection cn =
                new SqlConnection("integrated security=SSPI;persist security info=False;Trusted_Connection=Yes;server=" + DATA_SERVER +
                    ";database=" + DATABASE + ";connection timeout=0"))
            {
                cn.Open();

                using (SqlBulkCopy bc = new SqlBulkCopy(cn))
                {
                    bc.DestinationTableName = "dbo.SNPTable";
                    // Thirty seconds covers the whole batch of up to 100000 rows. If the copy
                    // takes longer, WriteToServer throws.
                    bc.BulkCopyTimeout = 30;
                    // The exception is rethrown unchanged, so a failed batch ends the run. Batches
                    // written by earlier calls used their own connections and stay in the table.
                    try
                    {
                        bc.WriteToServer(listRows);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    cn.Close();
                }
            }
        }
    }

    /// <summary>
    /// One line of the input file, with all values kept as text. InsertRows copies each property
    /// into the column at the same position.
    /// </summary>
    public class DBRecord
    {
        /// <summary>
        /// Every field starts as an empty string. A column absent from a short line is therefore
        /// loaded as an empty string rather than NULL, and ToString in InsertRows never meets null.
        /// </summary>
        private string dbSnpId = "";
        private string alleles = "";
        private string chromosome = "";
        private string begin = "";
        private string end = "";
        private string reference = "";
        private string alleleAGenotype = "";
        private string alleleBGenotype = "";
        private string loci = "";
        private string zygosity = "";
        private string varTypeA = "";
        private string hapA = "";
        private string varScoreVAFA = "";
        private string varScoreEAFA = "";
        private string chromosomeA = "";
        private string beginA = "";
        private string endA = "";
        private string varTypeB = "";
        private string hapB = "";
        private string varScoreVAFB = "";
        private string varScoreEAFB = "";
        private string chromosomeB = "";
        private string beginB = "";
        private string endB = "";
        private string thousandGenomesProjectMinorAllele = "";
        private string thousandGenomesProjectMAF = "";
        public string DbSnpId
        {
            get { return dbSnpId; }
            set { dbSnpId = value; }
        }
        public string Alleles
        {
            get { return alleles; }
            set { alleles = value; }
        }
        public string Chromosome
        {
            get { return chromosome; }
            set {chromosome = value; }
        }
        public string Begin
        {
            get { return begin; }
            set { begin = value; }
        }
        public string End
        {
            get { return end; }
            set { end = value; }
        }
        public string Reference
        {
            get { return reference; }
            set { reference = value; }
        }
        public string AlleleAGenotype
        {
            get { return alleleAGenotype; }
            set { alleleAGenotype = value; }
        }
        public string AlleleBGenotype
        {
            get { return alleleBGenotype; }
            set { alleleBGenotype = value; }
        }
        public string Loci
        {
            get { return loci; }
            set { loci = value; }
        }
        public string Zygosity
        {
            get { return zygosity; }
            set { zygosity = value; }
        }
        public string VarTypeA
        {
            get { return varTypeA; }
            set { varTypeA = value; }
        }
        public string HapA
        {
            get { return hapA; }
            set { hapA = value; }
        }
        public string VarScoreVAFA
        {
            get { return varScoreVAFA; }
            set { varScoreVAFA = value; }
        }
        public string VarScoreEAFA
        {
            get { return varScoreEAFA; }
            set { varScoreEAFA = value; }
        }
        public string ChromosomeA
        {
            get { return chromosomeA; }
            set { chromosomeA = value; }
        }
        public string BeginA
        {
            get { return beginA; }
            set { beginA = value; }
        }
        public string EndA
        {
            get { return endA; }
            set { endA = value; }
        }
        public string VarTypeB
        {
            get { return varTypeB; }
            set { varTypeB = value; }
        }
        public string HapB
        {
            get { return hapB; }
            set { hapB = value; }
        }
        public string VarScoreVAFB
        {
            get { return varScoreVAFB; }
            set { varScoreVAFB = value; }
        }
        public string VarScoreEAFB
        {
            get { return varScoreEAFB; }
            set { varScoreEAFB = value; }
        }
        public string ChromosomeB
        {
            get { return chromosomeB; }
            set { chromosomeB = value; }
        }
        public string BeginB
        {
            get { return beginB; }
            set { beginB = value; }
        }
        public string EndB
        {
            get { return endB; }
            set { endB = value; }
        }
        public string ThousandGenomesProjectMinorAllele
        {
            get { return thousandGenomesProjectMinorAllele; }
            set { thousandGenomesProjectMinorAllele = value; }
        }
        public string ThousandGenomesProjectMAF
        {
            get { return thousandGenomesProjectMAF; }
            set { thousandGenomesProjectMAF = value; }
        }

    }
}
