// Stand-in for ServiceStack.Interfaces (ServiceStack.Data): the connection factory the callers hold.
using System.Data;

namespace ServiceStack.Data
{
    public interface IDbConnectionFactory
    {
        IDbConnection Open();
    }
}
