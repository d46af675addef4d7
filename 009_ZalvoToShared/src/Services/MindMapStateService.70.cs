using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Search;
using ZalvoTo.Core.Security;
using ZalvoTo.Core.Services;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using ZalvoTo.Shared.Data;
using Microsoft.JSInterop;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using ZalvoTo.Shared.Helpers;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using ZalvoTo.Kernel.Runtime.Core;
using ZalvoTo.Kernel.Runtime.Contracts;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
    {
    }
}
