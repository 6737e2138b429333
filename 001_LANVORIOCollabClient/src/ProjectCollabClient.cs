#nullable enable
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using LANVORIO.Collab;

namespace LANVORIO.Collab.Client;
