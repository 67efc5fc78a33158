/*
 * Shows the sync conflicts found in the status snapshot on the settings page and lets the user
 * open a conflict's location or move its local copy out of the sync folder. A navigation-triggered
 * refresh asks the engine over AppPipe for status, reads the snapshot file, and rebuilds Conflicts
 * on the UI thread. Keep-local picks a folder, validates it locally, asks for confirmation, then
 * asks the engine to do the move and refreshes on success. IsLoading and ActiveOperations are the
 * shared gates that enable or disable every command, and all UI-bound work goes through
 * RunOnUiAsync because awaits use ConfigureAwait(false).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels;

/// <summary>
/// Prism view model with no KeepAlive and no reuse as a navigation target, so each navigation to
/// the page gets a fresh instance and its own refresh.
/// </summary>
internal class SettingSyncConflictsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private bool _isLoading;
    private int _activeOperations;
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;
    private SettingModel? _settingConstant;

    public ObservableCollection<SyncConflictModel> Conflicts { get; } = new();

    public SettingSyncConflictsViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;
        // Command availability is re-queried only when IsLoading or ActiveOperations change; the
        // row's IsBusy flag is read when the command is re-queried but does not itself trigger
        // re-evaluation.
        RefreshCommand = new DelegateCommand(() => _ = RefreshAsync(), () => CanRefresh)
            .ObservesProperty(() => IsLoading)
            .ObservesProperty(() => ActiveOperations);
        OpenLocationCommand = new DelegateCommand<SyncConflictModel>(
                model => OpenLocation(model),
                model => model != null && CanActOnRow(model))
            .ObservesProperty(() => IsLoading)
            .ObservesProperty(() => ActiveOperations);
        KeepLocalCommand = new DelegateCommand<SyncConflictModel>(
                model => _ = KeepLocalAsync(model),
                model => model != null && CanKeepLocalRow(model))
            .ObservesProperty(() => IsLoading)
            .ObservesProperty(() => ActiveOperations);
    }

    /// <summary>
    /// Incremented by every refresh that passes the CanRefresh gate; a refresh whose captured
    /// number no longer matches drops its results. For example, if refresh 1 is still waiting on
    /// the engine when refresh 2 starts, refresh 1 returns without touching Conflicts or IsLoading.
    /// </summary>
    private int _refreshVersion;

    /// <summary>
    /// Changing this re-notifies the derived CanRefresh and ShowEmptyState, which have no setters
    /// of their own.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RaisePropertyChanged(nameof(CanRefresh));
                RaisePropertyChanged(nameof(ShowEmptyState));
            }
        }
    }

    public int ActiveOperations
    {
        get => _activeOperations;
        private set
        {
            if (SetProperty(ref _activeOperations, value))
                RaisePropertyChanged(nameof(CanRefresh));
        }
    }

    /// <summary>
    /// Blocks refresh while a snapshot is loading or any keep-local move is in flight.
    /// </summary>
    public bool CanRefresh => !IsLoading && ActiveOperations == 0;

    /// <summary>
    /// These counts depend on Conflicts, so whoever changes the collection must raise their change
    /// notifications by hand, as RefreshAsync and ClearConflictsOnUi do.
    /// </summary>
    public bool HasConflicts => Conflicts.Count > 0;

    public bool ShowEmptyState => !IsLoading && Conflicts.Count == 0;

    public string ConflictCountText => string.Format(Lang.SyncConflictsCountFormat, Conflicts.Count);

    public DelegateCommand RefreshCommand { get; }

    public DelegateCommand<SyncConflictModel> OpenLocationCommand { get; }

    public DelegateCommand<SyncConflictModel> KeepLocalCommand { get; }

    /// <summary>
    /// Read from the global settings on first use and cached for the life of this instance.
    /// </summary>
    public SettingModel SettingConstant => _settingConstant ??= App.GlobalVariable.SettingConstant;

    public bool KeepAlive => false;

    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// Publishes the page title to the settings view model, then starts loading without awaiting
    /// it.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
            PrismManager.SettingViewModel,
            new Dictionary<string, object>
            {
                { "Title", Lang.SyncConflicts }
            }));

        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The gate is read on the UI thread because IsLoading and ActiveOperations are only
        // written there.
        if (!await RunOnUiAsync(() => CanRefresh).ConfigureAwait(false))
            return;

        var refreshVersion = Interlocked.Increment(ref _refreshVersion);
        await RunOnUiAsync(() => IsLoading = true).ConfigureAwait(false);
        try
        {
            // Waits up to 5000 ms for the engine; false means the engine could not answer, and the
            // list is cleared rather than left showing old rows.
            var engineAvailable = await AppPipe.RequestSyncConflictStatusAsync(5000).ConfigureAwait(false);
            if (refreshVersion != Volatile.Read(ref _refreshVersion))
                return;

            if (!engineAvailable)
            {
                await RunOnUiAsync(() =>
                {
                    ClearConflictsOnUi();
                    ShowMessage(Lang.SyncConflictsEngineUnavailable);
                }).ConfigureAwait(false);
                return;
            }

            var uidOrg = App.GlobalVariable.UserInfo.uid_org;
            // Runs on whatever thread the previous await resumed on, so the file read does not
            // block the UI.
            var readResult = SyncConflictSnapshotReader.Read(
                SyncConflictDisplayRules.DefaultStatusSnapshotPath,
                uidOrg);
            if (refreshVersion != Volatile.Read(ref _refreshVersion))
                return;

            // Any non-blank error code means the snapshot is unusable, whatever its conflict list
            // holds.
            if (!string.IsNullOrWhiteSpace(readResult.ErrorCode))
            {
                await RunOnUiAsync(() =>
                {
                    ClearConflictsOnUi();
                    ShowMessage(Lang.SyncConflictsInvalidSnapshot);
                }).ConfigureAwait(false);
                return;
            }

            await RunOnUiAsync(() =>
            {
                // Replaces the whole list in one dispatcher call, so the UI never sees a
                // half-built list between Clear and the last Add.
                Conflicts.Clear();
                foreach (var item in readResult.Conflicts)
                    Conflicts.Add(new SyncConflictModel(item));

                RaisePropertyChanged(nameof(HasConflicts));
                RaisePropertyChanged(nameof(ShowEmptyState));
                RaisePropertyChanged(nameof(ConflictCountText));
            }).ConfigureAwait(false);
        }
        finally
        {
            // Only the latest refresh resets IsLoading; an outdated one leaves it to the refresh
            // that superseded it.
            if (refreshVersion == Volatile.Read(ref _refreshVersion))
                await RunOnUiAsync(() => IsLoading = false).ConfigureAwait(false);
        }
    }

    private void ClearConflictsOnUi()
    {
        Conflicts.Clear();
        RaisePropertyChanged(nameof(HasConflicts));
        RaisePropertyChanged(nameof(ShowEmptyState));
        RaisePropertyChanged(nameof(ConflictCountText));
    }

    /// <summary>
    /// Re-checks the row because the command can be invoked directly, and reports the same
    /// absent-path message for a blank path, a path that no longer exists, or a failed shell
    /// launch.
    /// </summary>
    private void OpenLocation(SyncConflictModel? model)
    {
        if (model is null || !CanActOnRow(model))
            return;

        var path = model.Path;
        if (string.IsNullOrWhiteSpace(path))
        {
            ShowMessage(Lang.SyncConflictsPathAbsent);
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                // For a file, Explorer opens the containing folder with the file selected.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe",
                    "/select,\"" + path + "\"")
                {
                    UseShellExecute = true
                });
                return;
            }

            if (Directory.Exists(path))
            {
                // For a directory, the shell opens it directly.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true
                });
                return;
            }

            ShowMessage(Lang.SyncConflictsPathAbsent);
        }
        catch
        {
            ShowMessage(Lang.SyncConflictsPathAbsent);
        }
    }

    private async Task KeepLocalAsync(SyncConflictModel? model)
    {
        if (model is null)
            return;

        // Re-checked on the UI thread so that a refresh or another move started since the command
        // was enabled stops this one.
        if (!await RunOnUiAsync(() => CanKeepLocalRow(model)).ConfigureAwait(false))
            return;

        var syncRoot = SettingConstant.SyncLocalPath;
        var sourcePath = model.Path;
        if (string.IsNullOrWhiteSpace(syncRoot) || string.IsNullOrWhiteSpace(sourcePath))
        {
            await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsInvalidSnapshot)).ConfigureAwait(false);
            return;
        }

        // The folder picker is modal and must run on the UI thread; a cancelled or empty choice
        // ends the operation silently.
        var destinationParent = await RunOnUiAsync(() =>
            PickKeepLocalDestinationFolder(Lang.SyncConflictsKeepLocalFolderHint)).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(destinationParent))
            return;

        // Local validation runs before anything is sent to the engine; each rejection maps to a
        // user message, and the default branch handles any result not listed here.
        switch (SyncConflictDisplayRules.ValidateKeepLocalDestination(syncRoot, sourcePath, destinationParent))
        {
            case KeepLocalDestinationValidation.InsideSyncRoot:
            case KeepLocalDestinationValidation.DifferentVolume:
            case KeepLocalDestinationValidation.DestinationParentMissing:
                await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsUnsafeDestination)).ConfigureAwait(false);
                return;
            case KeepLocalDestinationValidation.SourceOutsideSyncRoot:
                await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsInvalidSnapshot)).ConfigureAwait(false);
                return;
            case KeepLocalDestinationValidation.DestinationExists:
                await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsDestinationExists)).ConfigureAwait(false);
                return;
            case KeepLocalDestinationValidation.InvalidPath:
                await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsInvalidSnapshot)).ConfigureAwait(false);
                return;
            default:
                if (!SyncConflictDisplayRules.TryBuildKeepLocalDestinationPath(
                        sourcePath,
                        destinationParent,
                        out var destinationPath))
                {
                    await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsInvalidSnapshot)).ConfigureAwait(false);
                    return;
                }

                // RunOnUiAsync yields the confirmation task itself, so the outer await gets the
                // Task<bool> and the inner await waits for the user's answer.
                var confirmed = await (await RunOnUiAsync(() => ConfirmKeepLocalAsync(sourcePath, destinationPath))
                    .ConfigureAwait(false)).ConfigureAwait(false);
                if (!confirmed)
                    return;

                await RunOnUiAsync(() =>
                {
                    // Raising ActiveOperations makes CanRefresh false, which disables refresh and
                    // keep-local on every row, not just this one, until the move ends.
                    ActiveOperations++;
                    model.IsBusy = true;
                }).ConfigureAwait(false);

                AppPipe.KeepLocalConflictResult result;
                try
                {
                    // Allows the engine up to 90000 ms; the move is identified by the row's
                    // OperationId and the chosen parent folder, not by the computed destination
                    // path.
                    result = await AppPipe.TryKeepLocalConflictAsync(
                        model.OperationId,
                        destinationParent,
                        90000).ConfigureAwait(false);
                }
                finally
                {
                    // Runs even if the pipe call throws, so the row and the counter are always
                    // released; Math.Max keeps the counter from going below zero.
                    await RunOnUiAsync(() =>
                    {
                        model.IsBusy = false;
                        ActiveOperations = Math.Max(0, ActiveOperations - 1);
                    }).ConfigureAwait(false);
                }

                if (result.Status == AppPipe.KeepLocalConflictStatus.Ok)
                {
                    await RunOnUiAsync(() => ShowMessage(Lang.SyncConflictsKeepLocalSuccess)).ConfigureAwait(false);
                    // Called after the counter is back down, so the CanRefresh gate inside
                    // RefreshAsync can pass unless a load is already running.
                    await RefreshAsync().ConfigureAwait(false);
                    return;
                }

                await RunOnUiAsync(() => ShowMessage(ResolveKeepLocalFailureMessage(result))).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>
    /// Returns the chosen folder, or null when the dialog is closed with anything other than OK.
    /// </summary>
    private static string? PickKeepLocalDestinationFolder(string description)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description
        };

        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
            ? dialog.SelectedPath
            : null;
    }

    /// <summary>
    /// The property pattern is false for null, so a null row can never be acted on.
    /// </summary>
    private static bool CanActOnRow(SyncConflictModel? model) => model is { IsBusy: false };

    /// <summary>
    /// The null-forgiving access is reached only after CanActOnRow has ruled out null.
    /// </summary>
    private bool CanKeepLocalRow(SyncConflictModel? model)
    {
        return CanActOnRow(model) &&
            CanRefresh &&
            model!.CanKeepLocal;
    }

    private Task<bool> ConfirmKeepLocalAsync(string sourcePath, string destinationPath)
    {
        var message = string.Format(
            Lang.SyncConflictsKeepLocalConfirmFormat,
            sourcePath,
            destinationPath);

        // Completed from the dialog callback: Yes gives true, any other button gives false.
        // Continuations run asynchronously so the awaiting code does not run inside the dialog's
        // callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dialog.ShowDialog(
            PrismManager.AskAboutView,
            new DialogParameters { { "value", message } },
            args => tcs.TrySetResult(args.Result == ButtonResult.Yes));
        return tcs.Task;
    }

    /// <summary>
    /// TimedOut reuses the engine-unavailable text, and any status not listed falls back to the
    /// move-failed text.
    /// </summary>
    private static string ResolveKeepLocalFailureMessage(AppPipe.KeepLocalConflictResult result)
    {
        return result.Status switch
        {
            AppPipe.KeepLocalConflictStatus.EngineUnavailable => Lang.SyncConflictsEngineUnavailable,
            AppPipe.KeepLocalConflictStatus.UnsafeDestination => Lang.SyncConflictsUnsafeDestination,
            AppPipe.KeepLocalConflictStatus.DestinationExists => Lang.SyncConflictsDestinationExists,
            AppPipe.KeepLocalConflictStatus.MoveFailed => Lang.SyncConflictsMoveFailed,
            AppPipe.KeepLocalConflictStatus.NotFound => Lang.SyncConflictsPathAbsent,
            AppPipe.KeepLocalConflictStatus.TimedOut => Lang.SyncConflictsEngineUnavailable,
            AppPipe.KeepLocalConflictStatus.InvalidRequest => Lang.SyncConflictsInvalidSnapshot,
            _ => Lang.SyncConflictsMoveFailed
        };
    }

    /// <summary>
    /// Every message, including errors, is sent with the Success code, and no close callback is
    /// registered.
    /// </summary>
    private void ShowMessage(string message)
    {
        _dialog.ShowDialog(PrismManager.TooltipView,
            new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = CodeMsg.Success, msg = message } }
            },
            null);
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread, otherwise queues it on the dispatcher;
    /// in the inline case an exception is thrown straight to the caller instead of through the
    /// returned task.
    /// </summary>
    private static Task RunOnUiAsync(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task;
    }

    private static Task<T> RunOnUiAsync<T>(Func<T> func)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
            return Task.FromResult(func());

        // Relays the function's result or exception through the task when the work has to be
        // queued on the dispatcher.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.InvokeAsync(() =>
        {
            try
            {
                tcs.SetResult(func());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }, DispatcherPriority.Normal);
        return tcs.Task;
    }
}
