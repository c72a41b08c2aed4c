/*
 * Declares a private static hook taking an IServiceCollection; its body adds no registrations.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerService.Service
{
	internal class ServiceRegister
	{
		private static void RegisterService(IServiceCollection services)
		{
		}
	}

}
