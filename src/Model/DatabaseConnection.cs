/*
 * Builds one shared PostgreSQL connection from the Config settings the first time it is asked for,
 * then returns that same object to every caller, who must open and close it.
 */
using Npgsql;

namespace Sharpimeter.Model
{
    class DatabaseConnection
    {
        private static NpgsqlConnection instance;
        public static NpgsqlConnection Instance
        {
            get
            {
                if (instance == null)
                {
                    Config conf = new Config();
                    // Settings are inserted as read, so a null value leaves its key empty.
                    string DatabaseUri = string.Format(
                        "Server={0};Port={1};User Id={2};Password={3};Database={4};",
                        conf.GetDatabaseAddress(),
                        conf.GetDatabasePort(),
                        conf.GetDatabaseUsername(),
                        conf.GetDatabasePassword(),
                        conf.GetDatabaseName());
                    instance = new NpgsqlConnection(DatabaseUri);
                }

                return instance;
            }
        }


    }
}
