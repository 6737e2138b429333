#nullable enable
using System.Net.Http;
using System.Net.Http.Json;
using LANVORIO.Collab;
using LANVORIO.Core;
using EditorCore = LANVORIO.Core.Editor;

namespace LANVORIO.Collab.Client;
