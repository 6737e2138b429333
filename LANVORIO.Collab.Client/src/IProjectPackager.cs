/*
 * Turns a project into bytes tagged with a content type, and back.
 */
#nullable enable
using LANVORIO.Core;

namespace LANVORIO.Collab.Client;

public interface IProjectPackager
{
    string ContentType { get; }

    byte[] Pack(ProjectData project);

    ProjectData Unpack(byte[] content);
}
