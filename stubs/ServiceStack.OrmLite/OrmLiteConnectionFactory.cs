// Stand-in for ServiceStack.OrmLite: a factory of open connections to one SQLite file.
using System.Data;
using ServiceStack.Data;

namespace ServiceStack.OrmLite
{
    /// <summary>
    /// Each Open call asks the dialect provider for a new, already opened connection to the stored
    /// file path.
    /// </summary>
    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _filePath;
        private readonly IOrmLiteDialectProvider _dialectProvider;

        public OrmLiteConnectionFactory(string filePath, IOrmLiteDialectProvider dialectProvider)
        {
            _filePath = filePath;
            _dialectProvider = dialectProvider;
        }

        public IDbConnection Open()
        {
            return _dialectProvider.OpenConnection(_filePath);
        }
    }
}
