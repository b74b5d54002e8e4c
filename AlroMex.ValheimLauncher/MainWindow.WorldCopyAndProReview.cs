/*
 * Runs world export, duplication and rename through the window's R, hiding the open dialog before each
 * operation starts, and drives a scripted self-review of the PRO activation dialogs. Duplication
 * builds a new profile from the current one and copies the save directory. Only after the copy
 * finishes is the profile added to the configuration, so a failed copy leaves the profile list
 * unchanged. The review steps through the code preview, membership preview, cancel, reject and
 * accept cases in a fixed order. It records every outcome in the shared checks list and captures
 * screenshots into the given directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using AlroMex.ValheimLauncher.Core;
using AlroMex.ValheimLauncher.Models;
namespace AlroMex.ValheimLauncher;
public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
{
    private sealed partial class WorldActions
    {
        internal async Task ExportWorldAsync()
        {
            string dir = window.PickFolder();
            // A null folder from PickFolder ends the method without hiding the dialog or starting
            // an export.
            if (dir != null)
            {
                window.HideDialog();
                await window.R.MutateProAsync("월드 내보내기", ct => { window.R.Worlds.Export(window.R.Profile, world, System.IO.Path.Combine(dir, world.Name + ".fwl")); return Task.CompletedTask; }, true);
            }
        }

        internal async Task DuplicateWorldAsync()
        {
            window.HideDialog();
            await window.R.MutateProAsync("월드 · 프로필 복제", CopyWorldProfileAsync, true);
        }

        /// <summary>
        /// DuplicateWorldAsync passes this method as the operation delegate, so it receives that
        /// call's cancellation token.
        /// </summary>
        internal async Task CopyWorldProfileAsync(CancellationToken ct)
        {
            // With a world named Midgard, the new profile is created under the name "Midgard 복사본".
            ServerProfile profile = ServerProfile.Create(window.R.Store.Root, world.Name + " 복사본");
            // The values that Create produced are kept so that the four keys below can be restored
            // after the source values overwrite the dictionary.
            Dictionary<string, string> values = profile.Values;
            profile.Values = new Dictionary<string, string>(window.R.Profile.Values);
            // These keys keep the new profile's own entries rather than sharing the source's paths
            // and id. Each key must exist in the created profile, because the dictionary indexer
            // throws on a missing key.
            foreach (string key in new[] { "savedir", "logFile", "backupPath", "instanceid" })
            {
                profile.Values[key] = values[key];
            }
            // The copy always selects the duplicated world, whatever world the source profile had
            // chosen.
            profile.Values["world"] = world.Name;
            // The flags are copied into a new dictionary, so toggling a flag on one profile never
            // changes the other.
            profile.Flags = new Dictionary<string, bool>(window.R.Profile.Flags);
            await SafeFiles.CopyDirectoryAsync(window.R.Profile.PathValue("savedir"), profile.PathValue("savedir"), ct);
            window.R.Configuration.Profiles.Add(profile);
        }
    }

    private sealed class WorldRename
    {
        public string name;

        public WorldActions actions;

        /// <summary>
        /// LoadDraft is called only after RenameAsync completes, so a failed or cancelled rename
        /// skips the reload.
        /// </summary>
        internal async Task RunAsync(CancellationToken ct)
        {
            await actions.window.R.Worlds.RenameAsync(actions.window.R.Profile, actions.world, name, ct);
            actions.window.LoadDraft();
        }
    }

    private async Task ReviewProActivationAsync(string directory, List<string> checks)
    {
        ActivationReview review = new ActivationReview();
        review.directory = directory;
        review.checks = checks;
        review.window = this;
        Navigate("dashboard");
        // Each preview is clicked, checked against its title and URL text, captured at 1672×941,
        // and hidden before the next case, so only one modal is open at a time.
        ClickReview("pro-code");
        Check(ModalTitle.Text == "프로코드 받기" && (from t in Descendants<TextBlock>(ModalBody)
            where t.Text == ProCodePostUrl
            select t).Any(), "Pro code button previews the Zomboid code post", review.checks);
        SaveCapture(System.IO.Path.Combine(review.directory, "pro-code.png"), 1672, 941);
        HideDialog();
        ClickReview("pro-membership");
        Check(ModalTitle.Text == "유튜브멤버십가입" && (from t in Descendants<TextBlock>(ModalBody)
            where t.Text == MembershipJoinUrl
            select t).Any(), "Membership button previews the separate join destination", review.checks);
        SaveCapture(System.IO.Path.Combine(review.directory, "pro-membership.png"), 1672, 941);
        HideDialog();
        // Each result field is reset before its case runs. With a null value, `?.Length == 0`
        // compares null with 0 and yields false, so an unset result fails the check instead of
        // reusing a stale one.
        review.cancelled = null;
        // The dialog handler is scheduled before the click that opens the window. Awaiting it
        // after the click waits until the handler has finished.
        DispatcherOperation dispatcherOperation = ReviewDialog<ProActivationWindow>(review.Cancel);
        ClickReview("pro-activate");
        await dispatcherOperation;
        Check(!state.ProActive && review.cancelled?.ActivationKey.Length == 0, "Cancelling activation preserves inactive state and clears input", review.checks);
        review.rejected = null;
        dispatcherOperation = ReviewDialog<ProActivationWindow>(review.Reject);
        ClickReview("pro-activate");
        await dispatcherOperation;
        Check(!state.ProActive && ActivateProButton.IsEnabled && ProActivationDescriptionText.Text.Contains("다시 확인"), "Invalid demo key shows failure and allows retry", review.checks);
        Check(review.rejected?.ActivationKey.Length == 0, "Rejected activation input is cleared", review.checks);
        SaveCapture(System.IO.Path.Combine(review.directory, "pro-failure.png"), 1672, 941);
        HideDialog();
        review.completed = null;
        review.accepted = null;
        dispatcherOperation = ReviewDialog<ProActivationWindow>(review.Accept);
        ClickReview("pro-activate");
        await dispatcherOperation;
        // If completed stays null, nothing is awaited and the check below fails.
        if (review.completed != null)
        {
            await review.completed;
        }

        Check(review.completed != null && state.ProActive && !ActivateProButton.IsEnabled && ProActivationButtonText.Text == "활성화 완료", "Demo activation completes and disables duplicate activation", review.checks);
        Check(review.accepted?.ActivationKey.Length == 0, "Accepted demo key is cleared after presentation update", review.checks);
        // Leaving the dashboard and returning to it confirms that the active state lasts across
        // navigation.
        Navigate("settings");
        Navigate("dashboard");
        Check(state.ProActive && ProActivationTitleText.Text == "PRO 기능 활성화 완료", "Activation preview survives navigation within the session", review.checks);
        // The review switches the session back to inactive, so running it leaves no PRO state
        // behind.
        state.ProActive = false;
        UpdateProHeader(false);
    }
}
