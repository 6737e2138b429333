/*
 * Runs the cache worker as a second copy of this executable and exposes its progress for polling
 * callers. Start stops any earlier child, resets the state, builds the arguments and launches on a
 * pool thread. Stdout lines go through Parse into the counters, phase and Completed; stderr lines
 * and unexpected exit codes land in Error. Stop detaches the child at once and kills it in the
 * background.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LANVORIO.Studio.Session;

// Drives the cache worker as a child process (--cache-worker).
// Launches in the background, reads JSON progress lines from stdout and error lines
// from stderr, and never touches the UI thread.
internal sealed class PreflightWorker : IDisposable
{
	/// <summary>
	/// The current child; every event handler compares against it, so once Stop clears it a stopped
	/// child can no longer change the state.
	/// </summary>
	Process? process;
	Task launch = Task.CompletedTask;
	volatile string phase = "";
	int sectorsDone, sectorsTotal, meshesSeen, meshesConverted;
	volatile bool launched, exited;

	public Vector3 Center { get; private set; }
	public float Radius { get; private set; }
	/// <summary>
	/// True while the launch task runs. After a failed launch it is false once Error is set. After
	/// a successful launch it stays true until the Exited event, even if stderr has set Error.
	/// </summary>
	public bool Running => process is null
		? false
		: !launched ? !launch.IsCompleted || Error is null
		: !exited;
	public bool Completed { get; private set; }
	public string Phase => phase;
	public int SectorsDone => Volatile.Read(ref sectorsDone);
	public int SectorsTotal => Volatile.Read(ref sectorsTotal);
	public int MeshesSeen => Volatile.Read(ref meshesSeen);
	public int MeshesConverted => Volatile.Read(ref meshesConverted);
	public string? Error { get; private set; }

	// threads/diskBudget pass through to the worker as the matching flags.
	public void Start(string game, string stateDirectory, Vector3 center, float radius,
		int threads, long diskBudget)
	{
		// Stopping first detaches any earlier child, so its late events are ignored before the
		// state below is reset.
		Stop();
		Center = center;
		Radius = radius;
		Completed = false;
		Error = null;
		phase = "starting";
		sectorsDone = sectorsTotal = meshesSeen = meshesConverted = 0;

		// The center goes out as three one-decimal values, so (12.34, 0, -5) becomes
		// "12.3,0.0,-5.0"; the radius has no decimals, so 150.6 becomes "151".
		var start = new ProcessStartInfo(System.Environment.ProcessPath!)
		{
			UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardOutput = true, RedirectStandardError = true,
			WorkingDirectory = AppContext.BaseDirectory
		};
		// ArgumentList quotes paths with spaces; never assemble an unescaped command string.
		foreach (var arg in new[] {
			"--cache-worker", "--game", game, "--state-dir", stateDirectory,
			"--center", string.Join(',', new float[] { center.X, center.Y, center.Z }
				.Select(v => v.ToString("F1", CultureInfo.InvariantCulture))),
			"--radius", radius.ToString("F0", CultureInfo.InvariantCulture),
			"--threads", threads.ToString(CultureInfo.InvariantCulture),
			"--disk-budget", diskBudget.ToString(CultureInfo.InvariantCulture),
			"--parent", System.Environment.ProcessId.ToString(CultureInfo.InvariantCulture)
		})
			start.ArgumentList.Add(arg);

		var child = new Process { StartInfo = start, EnableRaisingEvents = true };
		child.OutputDataReceived += (_, e) => { if (ReferenceEquals(process, child) && e.Data is { Length: > 0 } line) Parse(line); };
		child.ErrorDataReceived += (_, e) => { if (ReferenceEquals(process, child) && e.Data is { Length: > 0 }) Error = e.Data; };
		child.Exited += (_, _) =>
		{
			if (!ReferenceEquals(process, child)) return;
			exited = true;
			try
			{
				var code = child.ExitCode;
				// Exit codes 0 and 2 count as normal ends, and a finished phase or an earlier
				// error keeps its own message.
				if (phase != "done" && Error is null && code != 0 && code != 2)
					Error = Loc.F("Preflight worker exited ({0}).", code);
			}
			catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
		};

		// Assigned before the launch so the handlers accept this child's first lines.
		process = child;
		launched = false;
		exited = false;
		// Starting the child can be slow; keep it off the caller's thread.
		launch = Task.Run(() =>
		{
			try
			{
				child.Start();
				child.BeginOutputReadLine();
				child.BeginErrorReadLine();
				// Set only after both readers have started; until then Running depends on the
				// launch task and Error.
				launched = true;
			}
			catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
			{
				Error = Loc.F("Preflight: {0}", error.Message);
			}
		});
	}

	void Parse(string line)
	{
		// A line with an error field sets Error and skips the progress fields, and fields missing
		// from a line keep their earlier values. Malformed JSON or a value of the wrong kind ends
		// in the catch, but fields already written from that line stay.
		try
		{
			using var document = JsonDocument.Parse(line);
			var root = document.RootElement;
			if (root.TryGetProperty("error", out var error))
			{
				Error = error.GetString();
				return;
			}
			if (root.TryGetProperty("phase", out var phaseElement)) phase = phaseElement.GetString() ?? "";
			if (root.TryGetProperty("sectorsDone", out var element)) Volatile.Write(ref sectorsDone, element.GetInt32());
			if (root.TryGetProperty("sectorsTotal", out element)) Volatile.Write(ref sectorsTotal, element.GetInt32());
			if (root.TryGetProperty("meshesSeen", out element)) Volatile.Write(ref meshesSeen, element.GetInt32());
			if (root.TryGetProperty("meshesConverted", out element)) Volatile.Write(ref meshesConverted, element.GetInt32());
			if (phase == "done") Completed = true;
		}
		catch (Exception error) when (error is System.Text.Json.JsonException or InvalidOperationException or FormatException) { }
	}

	public void Stop()
	{
		var child = process;
		process = null;
		if (child is null) return;
		var pending = launch;
		// Killing is a blocking wait on the child; never run it on the UI thread.
		Task.Run(async () =>
		{
			try
			{
				// Waiting for the launch keeps Kill from running before Start has finished, and
				// the child is disposed even after a caught error.
				await pending.ConfigureAwait(false);
				if (!child.HasExited) child.Kill();
			}
			catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
			child.Dispose();
		});
	}

	public void Dispose() => Stop();
}
