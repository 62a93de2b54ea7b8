using System.Data.Entity;

namespace CSBeHereEFModel
{
    public class CsbehereDbContext : DbContext
    {
        /// <summary>
        /// Names the entry of the web application's Conns.config that holds its connection string.
        /// </summary>
        public static string GlobalConnectionString = "name=CsbehereEntities";
    }
}
