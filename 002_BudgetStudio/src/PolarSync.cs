/*
 * Declares the two seams a sync component needs: a state store that can load, save and clear
 * state, and an asynchronous transport that posts a named action with a keyed body.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text; using System.Threading.Tasks;
namespace BudgetStudio {
public interface IPolarStateStore { PolarState Load(); void Save(PolarState state); void Clear(); }
public interface IPolarTransport { Task<PolarReply> Post(string action, Dictionary<string,object> body); }
}
