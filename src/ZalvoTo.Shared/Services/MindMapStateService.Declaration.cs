using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using static ZalvoTo.Shared.Services.CanvasImageBatchPolicy;

namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService : IMindMapService
{
}
