namespace Brarafen.Core;

public sealed record StepResult(CleanupStep Step, StepOutcome Outcome, string Detail = "")
{
    /// <summary>
    /// An unlisted step falls back to its enum name.
    /// </summary>
    public string Title => Step switch
    {
        CleanupStep.EndRemoteSession => "Ended the remote session",
        CleanupStep.RemoveFromTailnet => "Removed the temporary Tailscale device",
        CleanupStep.DeleteSessionFolder => "Deleted the session folder and received files",
        CleanupStep.ClearClipboard => "Cleared the clipboard",
        CleanupStep.ClearMemory => "Cleared the password and session details from memory",
        CleanupStep.DeleteAppData => "Deleted Skylight's settings and saved data",
        CleanupStep.RemoveRunAtLogin => "Removed Skylight from Windows startup",
        CleanupStep.DeleteInstallFolder => "Deleted the Skylight program folder",
        _ => Step.ToString(),
    };
}

/// <summary>The parts of Done properly that work on their own, so they can be tested without Windows or a network.</summary>
public static class TemporarySessionPlan
{
    /// <summary>How long the helper is given to finish.</summary>
    public static readonly TimeSpan HelperWait = TimeSpan.FromSeconds(10);

    /// <summary>The full plan, in order.</summary>
    public static IReadOnlyList<CleanupStep> Steps(bool removeSkylight)
    {
        // The session steps always come first; the program-removal steps are appended after them,
        // with the install folder last.
        var steps = new List<CleanupStep>
        {
            CleanupStep.EndRemoteSession, CleanupStep.RemoveFromTailnet,
            CleanupStep.DeleteSessionFolder, CleanupStep.ClearClipboard, CleanupStep.ClearMemory,
        };
        // The three program-removal steps are added only when asked for.
        if (removeSkylight)
        {
            steps.AddRange(new[] { CleanupStep.DeleteAppData, CleanupStep.RemoveRunAtLogin, CleanupStep.DeleteInstallFolder });
        }
        return steps;
    }

    /// <summary>Only if the clipboard has changed since the session started.</summary>
    public static bool ShouldClearClipboard(uint sequenceAtStart, uint sequenceNow) =>
        sequenceNow != 0 && sequenceNow != sequenceAtStart;

    /// <summary>
    /// The device counts as removed only when the helper confirms it.
    /// </summary>
    public static StepResult TailnetResult(string finalState, bool everSignedIn, bool sawMachineAuth, bool killed)
    {
        // Never having signed in does not mean there is nothing to remove: a device waiting for machine approval
        // (NeedsMachineAuth) exists as well.
        if (finalState == "Removed" && (everSignedIn || sawMachineAuth))
            return new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Done);
        // Neither a sign-in nor a machine-approval wait was seen, so this is Skipped whatever the
        // final state was.
        if (!everSignedIn && !sawMachineAuth)
            return new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Skipped, "You hadn't signed in, so there was nothing to remove.");
        // Only an approval wait was seen, and the state was not Removed, or the first test would
        // have returned.
        if (!everSignedIn)
            return new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Failed,
                "The device was waiting for approval and may still be listed. The device is temporary and expires by itself; you can also delete it in the Tailscale admin console.");
        // An explicit failure from the helper is reported ahead of a timeout.
        if (finalState == "RemoveFailed")
            return new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Failed,
                "Tailscale did not confirm the removal. The device is temporary and expires by itself; you can also delete it in the Tailscale admin console.");
        // The "10 seconds" in this message matches HelperWait; change both together.
        if (killed)
            return new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Failed,
                "The helper did not finish within 10 seconds and was stopped. The device is temporary and expires by itself; you can also delete it in the Tailscale admin console.");
        // The final state was something other than Removed or RemoveFailed, and the helper was not
        // stopped.
        return new StepResult(CleanupStep.RemoveFromTailnet, StepOutcome.Failed,
            "The helper ended without confirming the removal. The device is temporary and expires by itself; you can also delete it in the Tailscale admin console.");
    }

    /// <summary>
    /// Removal is offered only when setup is not done, no computer is saved, the host is off and code setup has not
    /// been offered.
    /// </summary>
    public static bool MayOfferRemoval(bool setupDone, int savedComputers, bool hostEnabled, bool codeSetupOffered) =>
        !setupDone && savedComputers == 0 && !hostEnabled && !codeSetupOffered;
}
