using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace BudgetStudio
{
    public interface IPolarTransport
    {
        Task<PolarReply> Post(string action,Dictionary<string,object>body);
    }
    public interface IPolarStateStore
    {
        PolarState Load();
        void Save(PolarState state);
        void Clear();
    }
}
