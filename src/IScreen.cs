/*
 * Describes prompts the user interface answers asynchronously: a TOTP code of a given digit count,
 * proxy credentials for a URI, and a Duo device choice.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using TalroNix.Duo.Rest;

namespace TalroNix.OnePassword
{
	interface IScreen
	{
		Task<string> AskMfaTotpAsync(ScreenAccount account, int digits);
		Task<Credential> AskProxyCredentialsAsync(System.Uri proxyUri);
		Task<bool> AskMfaDuoAsync(TeamSession session, IEnumerable<DuoDevice> devices, OperationHistory operationHistory, VerifyAuthDuo verifyAuthFunc);
	}
}
