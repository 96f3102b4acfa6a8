/*
 * Builds Firebird connections from numbered settings, which DotEnv.Load must first place in the
 * environment. One shared instance is handed out by getInstancia.
 */
using FirebirdSql.Data.FirebirdClient;

namespace ValnoLin.Helper
{
    class ConnectionDatabase
    {
        private static readonly ConnectionDatabase instanciaFireBird = new ConnectionDatabase();

        private ConnectionDatabase() { }

        public static ConnectionDatabase getInstancia()
        {
            return instanciaFireBird;
        }

        public FbConnection getConexao(int database)
        {
            // Index 0 reads the keys Server1, User1, Password1 and Database1, index 1 reads
            // Server2 and so on.
            database = database + 1;

            return new FbConnection("Server=" + DotEnv.Read("Server"+ database) 
                + ";User=" + DotEnv.Read("User" + database)
                + ";Password=" + DotEnv.Read("Password" + database)
                + ";Database=" + DotEnv.Read("Database" + database));
        }

        public void conn()
        {
           

        }


    }
}
