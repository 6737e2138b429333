/*
 * Exercises notes, camera bookmarks and going to coordinates. NotesAsync wires NoteReady to
 * AddNote, so each finished draft becomes a document note with fixed text. The note tests then
 * drive clicks and Enter or Escape through the view, and read back the document's notes and the
 * session's marks. The bookmark and go-to tests set the camera in game coordinates and read it
 * back.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Windows.System;
using Xunit;
using static LANVORIO.Tests.Studio.StudioHarness;

namespace LANVORIO.Tests.Studio;

/// <summary>Notes, bookmarks and going to coordinates.</summary>
[Collection("Studio")]
public sealed class NoteJobTests
{
    /// <summary>A Studio looking down on the terrain cell with the Note tool on, whose finished notes are pinned to the
    /// document with a text, as the host of <see cref="StudioSession.NoteReady"/> does.</summary>
    private static async Task<StudioHarness> NotesAsync()
    {
        var studio = await StudioHarness.StartAsync();
        await studio.LookDownOnTheGroundAsync();
        studio.View.Tool = EditorTool.Note;
        // Finished notes reach the document only through this handler, and every note gets the
        // text "Look here".
        studio.Session.NoteReady += (kind, points, ids) => studio.Session.Document.AddNote(kind, "Look here", points, ids);
        return studio;
    }

    [Fact]
    public async Task AGroundNoteIsPinnedShownAndResolved()
    {
        using var studio = await NotesAsync();
        var s = studio.Session;
        s.NoteKindChoice = NoteKind.Ground;

        // A single click is enough to finish a Ground note, as Assert.Single right after shows.
        studio.Click(Ground(20, 20));

        var note = Assert.Single(s.Document.Notes.Values);
        Assert.Equal(NoteKind.Ground, note.Kind);
        // The pinned point must lie within 0.5 of the clicked ground point.
        Assert.True(Vector3.Distance(Ground(20, 20), Assert.Single(note.Points)) < 0.5f);
        Assert.Contains(s.NoteMarks(), m => m.Number == note.Number && !m.Draft);

        // The reply is trimmed, and resolving the note removes its mark.
        s.Document.ResolveNote(note.Id, " Moved. ");
        Assert.True(s.Document.Notes[note.Id].Resolved);
        Assert.Equal("Moved.", s.Document.Notes[note.Id].Reply);
        Assert.DoesNotContain(s.NoteMarks(), m => m.Number == note.Number);
    }

    [Fact]
    public async Task LineAndObjectNotesFinishWithEnterAndEscapeDropsADraft()
    {
        using var studio = await NotesAsync();
        var s = studio.Session;
        var crateId = await studio.AddCrateAsync(Ground(40, 30));

        // A line: one point a click, Enter pins it.
        s.NoteKindChoice = NoteKind.Line;
        studio.Click(Ground(10, 20));
        studio.Click(Ground(30, 20));
        // Two clicks leave the line a draft; KeyDown returns true when Enter finishes it.
        Assert.Empty(s.Document.Notes);
        Assert.True(studio.View.KeyDown(VirtualKey.Enter, false, false, false));
        var line = Assert.Single(s.Document.Notes.Values);
        Assert.Equal(NoteKind.Line, line.Kind);
        Assert.Equal(2, line.Points.Length);

        // Escape drops a line under way.
        studio.Click(Ground(10, 40));
        Assert.True(studio.View.KeyDown(VirtualKey.Escape, false, false, false));
        Assert.Empty(s.NoteDraftPoints);
        // After Escape there is no draft, so Enter goes unhandled and returns false.
        Assert.False(studio.View.KeyDown(VirtualKey.Enter, false, false, false));

        // An object note holds the pieces clicked.
        s.NoteKindChoice = NoteKind.Object;
        // A click 0.5 above the crate's base lands on the crate, so its id is the one the note
        // holds.
        studio.Click(Ground(40, 30) + new Vector3(0, 0, 0.5f));
        Assert.True(studio.View.KeyDown(VirtualKey.Enter, false, false, false));
        var objects = s.Document.Notes.Values.Single(n => n.Kind == NoteKind.Object);
        Assert.Equal(crateId, Assert.Single(objects.ObjectIds));
    }

    [Fact]
    public async Task ABookmarkIsKeptInTheSettingsAndTakesTheCameraBack()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // Sets the position with heading 30 and pitch -10.
        s.SetCameraGame(new(12, -20, 6), 30, -10);
        var kept = s.CurrentView("Fountain");
        s.Settings.Bookmarks.Add(kept);
        // After saving, the camera is moved away and the bookmark is read back through Load, so
        // GoTo really has to restore the view.
        s.Settings.Save();
        s.SetCameraGame(new(-40, 40, 60), 200, -60);

        var bookmark = Assert.Single(StudioSettings.Load().Bookmarks, b => b.Name == "Fountain");
        s.GoTo(bookmark);

        var (at, heading, pitch, _) = s.CameraGame();
        Assert.True(Vector3.Distance(new(12, -20, 6), at) < 0.01f);
        Assert.Equal(30, heading, 0.01f);
        Assert.Equal(-10, pitch, 0.01f);
    }

    [Fact]
    public async Task GoingToCoordinatesBringsTheWorldThereIntoView()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // The pillar at (120,-8,0) starts out of view and is not drawn yet.
        var pillar = s.Document.Objects().Single(o => o.Transform.Position == new Vector3(120, -8, 0));
        Assert.DoesNotContain(studio.View.Renderer.DrawnPlacements, p => p.Id == pillar.Id);

        // As the bridge's goto: the place, looking the same way.
        s.GoTo(new CameraBookmark("Go to", 120, -40, 6, s.Camera.Yaw, s.Camera.Pitch));

        Assert.True(Vector3.Distance(new(120, -40, 6), s.CameraGame().At) < 0.01f);
        await studio.UntilAsync(() => studio.Drawn(pillar.Id));
        // A pitch past straight down is held short of it.
        s.SetCameraGame(new(120, -40, 6), 0, -120);
        // The requested pitch of -120 is clamped to -89.5.
        Assert.Equal(-89.5f, s.CameraGame().Pitch, 0.01f);
    }
}
