// Stand-in for the host's Data.SqlSugar assembly: the holder of the one database that the modules share.
using SqlSugar;

namespace Data.SqlSugar
{
    /// <summary>
    /// Hands every caller the same client, so every service over one Sugar sees the same rows.
    /// </summary>
    public class Sugar
    {
        private readonly SqlSugarClient _client = new SqlSugarClient();

        public SqlSugarClient GetDb() => _client;

        /// <summary>
        /// Makes T's table when it is not there; a table that is there keeps its rows.
        /// </summary>
        public void CreateTable<T>() => _client.CreateTable(typeof(T));
    }
}
