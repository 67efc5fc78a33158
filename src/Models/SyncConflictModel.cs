/*
 * Wraps one sync conflict status item for display. It passes through the item's id, path and
 * keep-local option, turns its codes into a localized reason and its timestamp into text, and adds
 * a bindable busy flag.
 */
using System;
using System.Globalization;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.ViewModels;
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    public sealed class SyncConflictModel : BindableBase
    {
        private bool _isBusy;

        public SyncConflictModel(SyncConflictStatusItem item)
        {
            // A null item throws at once, so every pass-through property can read Item without a
            // check.
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }

        public SyncConflictStatusItem Item { get; }

        public string OperationId => Item.OperationId;

        public string Path => Item.SourcePath;

        public bool CanKeepLocal => Item.CanKeepLocal;

        public string Reason => ResolveReason(Item.ConflictCode, Item.LastErrorCode);

        /// <summary>
        /// An unset (default) timestamp shows nothing; any other timestamp is converted to local
        /// time and formatted with the current culture's short date and short time pattern.
        /// </summary>
        public string UpdatedAtText => Item.UpdatedAt == default
            ? string.Empty
            : Item.UpdatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        internal static string ResolveReason(string conflictCode, string lastErrorCode)
        {
            return SyncConflictDisplayRules.ResolveReasonKind(conflictCode, lastErrorCode) switch
            {
                ConflictReasonKind.CloudDeletedLocalDirectoryPresent => Lang.SyncConflictsReasonCloudDeletedLocalPresent,
                ConflictReasonKind.CloudDeletedLocalFilePresent => Lang.SyncConflictsReasonCloudDeletedLocalFilePresent,
                _ => Lang.SyncConflictsUnknownReason
            };
        }
    }
}
