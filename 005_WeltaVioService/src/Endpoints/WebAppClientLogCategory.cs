using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Authentication;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Logger category type for browser-session diagnostics.
/// </summary>
public sealed class WebAppClientLogCategory
{
}
