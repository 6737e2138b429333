#nullable enable
using System.Net.Http;
using System.Net.Http.Json;
using LANVORIO.Collab;
using LANVORIO.Core;

namespace LANVORIO.Collab.Client;
