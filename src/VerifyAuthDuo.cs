/*
 * Asynchronous Duo device check delegate returning a bool task and taking a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroNix.Duo.Rest;

namespace TalroNix.OnePassword
{
    internal delegate Task<bool> VerifyAuthDuo(OperationHistory opHistory, DuoDevice device, CancellationToken cancelToken);
}
