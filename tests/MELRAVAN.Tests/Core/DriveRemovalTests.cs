using System.Reflection;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.Unas;
using MELRAVAN.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// This test replaces the process-wide ServiceLocator, so it joins the non-parallel collection.
/// </summary>
[Collection("Core service locator")]
public class DriveRemovalTests : IDisposable
{
    /// <summary>
    /// Reset to an empty provider so these registrations do not reach the next test.
    /// </summary>
    public void Dispose() => ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());

    /// <summary>A mount service or vault that answers every call with its type's default.</summary>
    public class Nothing : DispatchProxy
    {
        /// <summary>
        /// Value-type returns come back zeroed (false for bool), reference types and void as null.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
            => method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    private sealed class Explorer : IFileExplorerLauncher
    {
        public string Opened;
        public bool Open(string ip, string shareName) { Opened = $"{ip}/{shareName}"; return true; }
    }

    private static DataContext Site() => new DataContext
        {
            GlobalCred = CredentialConverter.ToGlobalCredential("""{"console_id":"S1","standard_id":"S1","drive":{"enable":true,"smb":{"network_interfaces":[{"address":"127.0.0.1"}]}}}""", CredentialVersion.V2),
            UserCred = CredentialConverter.ToUserCredential("""{"drive":{"enabled":true,"smb":{"user":"u","password":"p","drives":{"shared_drive_detail":[{"id":"d1","share_name":"Team"}]}}}}""", CredentialVersion.V2),
        };

    [Fact]
    public void RemovedCredential_LeavesNoSiteForTheRemountPass()
    {
        ServiceLocator.Initialize(new ServiceCollection()
            .AddSingleton(DispatchProxy.Create<IDriveMountService, Nothing>())
            .AddSingleton(DispatchProxy.Create<ICredentialVault, Nothing>()).BuildServiceProvider());
        var ctx = Site();
        var manager = new UnasManager();
        manager.UpdateSmbInfo(ctx);
        Assert.Single(manager.Sites);

        // With a null second argument, the site must leave Sites, so no later remount pass finds
        // it.
        manager.ProcessResourceDiff(ctx, null);
        Assert.Empty(manager.Sites);
    }

    [Fact]
    public void DriveRowOpensItsShareAtTheSiteAddress()
    {
        // the >_ of a drive row in the Drives menu
        var explorer = new Explorer();
        ServiceLocator.Initialize(new ServiceCollection().AddSingleton<IFileExplorerLauncher>(explorer).BuildServiceProvider());
        var manager = new UnasManager();
        manager.UpdateSmbInfo(Site());

        // Share d1 opens at the SMB interface address from the global credential; an unknown id
        // opens nothing and returns false.
        Assert.True(new TrayUnasDriveRowVm(manager.Sites[0], "d1", manager).OpenInExplorer());
        Assert.Equal("127.0.0.1/Team", explorer.Opened);
        Assert.False(new TrayUnasDriveRowVm(manager.Sites[0], "gone", manager).OpenInExplorer());
    }
}
