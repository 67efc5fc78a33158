using ObroLio.Resources.Commands;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.ViewModels;

namespace ObroLio.Tests;

/// <summary>
/// Each test gets its own temp folder, deleted with its contents on dispose.
/// </summary>
public class SettingsSyncTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obrolio-sync-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteStatus(string json)
    {
        // The file name is fixed, so each write replaces the last status file.
        var path = Path.Combine(_dir, "status-v1.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void SnapshotReader_ReturnsTheAccountsConflicts()
    {
        // Both camelCase and PascalCase keys are read. Only rows for the requested account come
        // back.
        var path = WriteStatus("""
            {"exportedAtUtc":"2024-05-01T10:00:00+00:00","conflicts":[
              {"accountUid":7,"operationId":"op1","sourcePath":"D:\\Sync\\a","conflictCode":"cloud_deleted_local_data_present","lastErrorCode":"local_directory_data_present","updatedAt":"2024-05-01T09:00:00+00:00"},
              {"AccountUid":8,"OperationId":"op2","SourcePath":"D:\\Sync\\b"}]}
            """);

        var result = SyncConflictSnapshotReader.Read(path, 7);

        Assert.Null(result.ErrorCode);
        Assert.Equal(DateTimeOffset.Parse("2024-05-01T10:00:00+00:00"), result.ExportedAtUtc);
        var item = Assert.Single(result.Conflicts);
        Assert.Equal("op1", item.OperationId);
        // The cloud-deleted conflict with a local directory code allows keeping the local copy.
        Assert.True(item.CanKeepLocal);
        Assert.Equal("op2", Assert.Single(SyncConflictSnapshotReader.Read(path, 8).Conflicts).OperationId);
    }

    [Fact]
    public void SnapshotReader_MissingUnreadableOrUndatedFileGivesAnErrorAndNoRows()
    {
        var missing = SyncConflictSnapshotReader.Read(Path.Combine(_dir, "none.json"), 7);
        Assert.Equal(SyncConflictSnapshotReader.SnapshotMissingCode, missing.ErrorCode);
        Assert.Empty(missing.Conflicts);

        // Truncated JSON and a missing export time both count as invalid.
        Assert.Equal(SyncConflictSnapshotReader.SnapshotInvalidCode, SyncConflictSnapshotReader.Read(WriteStatus("{\"exportedAtUtc\":"), 7).ErrorCode);
        Assert.Equal(SyncConflictSnapshotReader.SnapshotInvalidCode, SyncConflictSnapshotReader.Read(WriteStatus("{\"conflicts\":[]}"), 7).ErrorCode);
        Assert.False(SyncConflictSnapshotReader.TryReadExportedAtUtc(Path.Combine(_dir, "none.json"), out _));
    }

    [Fact]
    public void SnapshotFreshness_NeedsAnExportAfterTheRequestAndTheBaseline()
    {
        var path = WriteStatus("{\"ExportedAtUtc\":\"2024-05-01T10:00:00Z\"}");
        var exported = DateTimeOffset.Parse("2024-05-01T10:00:00Z");

        Assert.True(SyncConflictSnapshotReader.TryReadExportedAtUtc(path, out var read));
        Assert.Equal(exported, read);
        // A snapshot is fresh only when exported strictly after the request and, if given,
        // strictly after the baseline. An equal baseline is stale, and a missing file is never
        // fresh.
        Assert.True(SyncConflictSnapshotReader.IsSnapshotFresh(path, exported.AddSeconds(-1), null));
        Assert.True(SyncConflictSnapshotReader.IsSnapshotFresh(path, exported.AddSeconds(-1), exported.AddSeconds(-5)));
        Assert.False(SyncConflictSnapshotReader.IsSnapshotFresh(path, exported.AddSeconds(1), null));
        Assert.False(SyncConflictSnapshotReader.IsSnapshotFresh(path, exported.AddSeconds(-1), exported));
        Assert.False(SyncConflictSnapshotReader.IsSnapshotFresh(Path.Combine(_dir, "none.json"), exported.AddSeconds(-1), null));
    }

    [Fact]
    public void KeepLocalDestination_ChecksRunInOrder()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "Sync")).FullName;
        var source = Directory.CreateDirectory(Path.Combine(root, "Photos")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(_dir, "Kept")).FullName;

        Assert.Equal(KeepLocalDestinationValidation.Valid, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, source, outside));
        // The destination is the chosen parent plus the source's folder name.
        Assert.True(SyncConflictDisplayRules.TryBuildKeepLocalDestinationPath(source, outside, out var destination));
        Assert.Equal(Path.Combine(outside, "Photos"), destination);
        // A drive root keeps its separator, so it is a valid parent on the sync root's volume.
        Assert.Equal(KeepLocalDestinationValidation.Valid, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, source, Path.GetPathRoot(source)!));

        // Checks run in order, so a blank root fails first.
        Assert.Equal(KeepLocalDestinationValidation.InvalidPath, SyncConflictDisplayRules.ValidateKeepLocalDestination(" ", source, outside));
        Assert.Equal(KeepLocalDestinationValidation.SourceOutsideSyncRoot, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, root, outside));
        // A sibling "Sync2" is outside the root; the test is by path segment, not by string
        // prefix.
        Assert.Equal(KeepLocalDestinationValidation.SourceOutsideSyncRoot, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, root + "2" + Path.DirectorySeparatorChar + "x", outside));
        Assert.Equal(KeepLocalDestinationValidation.DestinationParentMissing, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, source, Path.Combine(_dir, "absent")));
        Assert.Equal(KeepLocalDestinationValidation.InsideSyncRoot, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, source, root));
        Directory.CreateDirectory(Path.Combine(outside, "Photos"));
        // An existing folder of the same name is refused.
        Assert.Equal(KeepLocalDestinationValidation.DestinationExists, SyncConflictDisplayRules.ValidateKeepLocalDestination(root, source, outside));
    }

    [Fact]
    public async Task KeepLocal_EmptyRequestIsRefusedBeforeTheEngine()
    {
        // An empty request is refused before the engine is reached. A blank sync folder gives
        // Failed.
        var result = await AppPipe.TryKeepLocalConflictAsync("", "D:\\Kept");
        Assert.Equal(AppPipe.KeepLocalConflictStatus.InvalidRequest, result.Status);
        Assert.Equal(AppPipe.SafeRemoveSyncFolderStatus.Failed, (await AppPipe.TrySafeRemoveSyncFolderAsync(" ")).Status);
    }

    [Fact]
    public void ReasonKind_OnlyTheCloudDeletedConflictHasAKnownReason()
    {
        // The conflict code is compared ignoring case. The last error code chooses between
        // directory and file, and any other pair is Unknown.
        Assert.Equal(ConflictReasonKind.CloudDeletedLocalDirectoryPresent, SyncConflictDisplayRules.ResolveReasonKind("CLOUD_DELETED_LOCAL_DATA_PRESENT", "local_directory_data_present"));
        Assert.Equal(ConflictReasonKind.CloudDeletedLocalFilePresent, SyncConflictDisplayRules.ResolveReasonKind("cloud_deleted_local_data_present", "local_user_data_present"));
        Assert.Equal(ConflictReasonKind.Unknown, SyncConflictDisplayRules.ResolveReasonKind("cloud_deleted_local_data_present", "other"));
        Assert.Equal(ConflictReasonKind.Unknown, SyncConflictDisplayRules.ResolveReasonKind("other", "local_directory_data_present"));
        Assert.Equal(Lang.SyncConflictsReasonCloudDeletedLocalFilePresent, SyncConflictModel.ResolveReason("cloud_deleted_local_data_present", "local_user_data_present"));
        // Null codes give the unknown-reason text.
        Assert.Equal(Lang.SyncConflictsUnknownReason, SyncConflictModel.ResolveReason(null!, null!));
    }

    [Fact]
    public void Handover_OnlyAPackagedHostReplacesAnotherEngine()
    {
        var packaged = "/Program Files/WindowsApps/ObroLio_1/ObroLioCloud/FEBCloud.exe";
        var older = "/Program Files/WindowsApps/ObroLio_0/ObroLioCloud/FEBCloud.exe";
        var loose = "/Apps/ObroLio/FEBCloud.exe";

        // A false first flag never hands over. So does an empty list, a path equal to our own, or
        // only null paths.
        Assert.False(SyncProviderHandoverRules.ShouldHandover(false, packaged, [loose]));
        Assert.False(SyncProviderHandoverRules.ShouldHandover(true, packaged, []));
        Assert.False(SyncProviderHandoverRules.ShouldHandover(true, packaged, [packaged]));
        Assert.False(SyncProviderHandoverRules.ShouldHandover(true, packaged, [null!]));
        Assert.True(SyncProviderHandoverRules.ShouldHandover(true, packaged, [loose]));
        // An older package version is still replaced.
        Assert.True(SyncProviderHandoverRules.ShouldHandover(true, packaged, [older]));
        Assert.True(SyncProviderHandoverRules.ShouldHandover(true, packaged, [packaged, null!]));
    }

    [Fact]
    public void PackageIdentity_MatchesTheProductNameOnly()
    {
        // Only the exact name, or the part after the last dot, matches, ignoring case.
        Assert.True(SyncProviderPackageIdentityRules.IsProductPackageName("ObroLio"));
        Assert.True(SyncProviderPackageIdentityRules.IsProductPackageName("Publisher.obrolio"));
        Assert.False(SyncProviderPackageIdentityRules.IsProductPackageName("NotObroLio"));
        Assert.False(SyncProviderPackageIdentityRules.IsProductPackageName(null!));
    }

    [Fact]
    public void SettingModel_SavedSettingsLeaveTheLanguageListAsBuilt()
    {
        // The saved Country list is ignored and the index applies to the built list. Index 5 there
        // is Arabic.
        var loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingModel>("{\"Country\":[{\"Key\":\"English\",\"Value\":\"en\"}],\"CountryIndex\":5}")!;

        Assert.Equal(new SettingModel().Country, loaded.Country);
        Assert.Equal(new KeyValuePair<string, string>("Arabic", "ar"), loaded.Country[loaded.CountryIndex]);
    }

    [Fact]
    public void PlanHistory_PlanLengthFromThePackageId()
    {
        // A "year" package id gives a yearly plan, other ids monthly. A blank id gives empty text.
        Assert.Equal("1 Year", new OrderHistoryModel { package_id = "vip_year_1" }.package);
        Assert.Equal("1 Month", new OrderHistoryModel { package_id = "vip_1" }.package);
        Assert.Equal(string.Empty, new OrderHistoryModel { package_id = " " }.package);
    }
}
