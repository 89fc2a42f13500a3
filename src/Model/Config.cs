/*
 * Loads eight settings from config.xml in the working directory into private strings, once per
 * instance at construction, and the getters return them unchanged. DatabaseConnection and
 * OnyxII.newReading each build their own Config, so every new instance reads the file again.
 */
using System.Linq;
using System.Xml;

namespace Sharpimeter.Model
{
    public class Config
    {
        //Xml values
        private string MacAddr;
        private string Pincode;
        private string DBAddr;
        private string DBUsr;
        private string DBPwd;
        private string DBDatabase;
        private string PatientID;
        /// <summary>
        /// Kept as text; DatabaseConnection puts it into the connection string without parsing it.
        /// </summary>
        private string DBPort;

        public Config()
        {
            // If config.xml is absent, every field stays null and every getter returns null.
            ReadValues();
        }

        public void ReadValues ()
        {
            // Read values from xml-file -> config.xml
            using XmlTextReader reader = new XmlTextReader("config.xml");
            // A null resolver stops the reader from fetching external DTDs or entities that the
            // file refers to.
            reader.XmlResolver = null;

            if(System.IO.File.Exists("config.xml")){
                // The reader only moves forward, so the elements must appear in this order:
                // MacAddress, Pincode, DatabaseAddress, DatabasePort, DatabaseUser, DatabaseName,
                // DatabasePassword, PatientID.
                reader.ReadToFollowing("MacAddress");
                MacAddr = reader.ReadElementContentAsString();

                reader.ReadToFollowing("Pincode");
                Pincode = reader.ReadElementContentAsString();

                reader.ReadToFollowing("DatabaseAddress");
                DBAddr = reader.ReadElementContentAsString();

                reader.ReadToFollowing("DatabasePort");
                DBPort = reader.ReadElementContentAsString();

                reader.ReadToFollowing("DatabaseUser");
                DBUsr = reader.ReadElementContentAsString();

                reader.ReadToFollowing("DatabaseName");
                DBDatabase = reader.ReadElementContentAsString();

                reader.ReadToFollowing("DatabasePassword");
                DBPwd = reader.ReadElementContentAsString();

                reader.ReadToFollowing("PatientID");
                PatientID = reader.ReadElementContentAsString();
                // The using declaration also disposes the reader when the method returns,
                // including when the file is missing.
                reader.Close();
            }
        }

        public string GetMacAddress()
        {
            return MacAddr;
        }

        public string GetPincode()
        {
            return Pincode;
        }

        public string GetDatabaseAddress()
        {
            return DBAddr;
        }

        public string GetDatabaseUsername()
        {
            return DBUsr;
        }

        public string GetDatabasePassword()
        {
            return DBPwd;
        }

        public string GetDatabaseName()
        {
            return DBDatabase;
        }

        public string GetPatientID()
        {
            return PatientID;
        }

        public string GetDatabasePort()
        {
            return DBPort;
        }
    }
}
