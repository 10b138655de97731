// Stand-in for the maker's Server.WebJobs.HostedServices library: the base of hosted services is
// the served BackgroundService, which runs ExecuteAsync off the host's start path.
using Microsoft.Extensions.Hosting;

namespace Cyvatra.Libraries.CSharp.Server.WebJobs.HostedServices;

public abstract class BaseHostedService : BackgroundService
{
}
