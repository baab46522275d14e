using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tunnel;
