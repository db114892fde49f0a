using System.Reflection;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Security;
using MELRAVAN.Common.Vpn.Wireguard;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// Tests that register services in the process-wide ServiceLocator run alone, after the others.
/// </summary>
[CollectionDefinition("Core service locator", DisableParallelization = true)]
public class CoreServiceLocatorCollection
{
}

[Collection("Core service locator")]
public class ServiceLocatorTests : IDisposable
{
    /// <summary>
    /// Reset to an empty provider so these registrations do not reach other tests.
    /// </summary>
    public void Dispose() => ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());

    /// <summary>An IVpnService whose only answer is IsSplitEnabled.</summary>
    public class SplitVpn : DispatchProxy
    {
        public bool Split;
        /// <summary>
        /// The property getter arrives as get_IsSplitEnabled; every other member answers its type's
        /// default.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
            => method.Name == "get_IsSplitEnabled" ? Split
               : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    [Fact]
    public void Mtu_SplitModeAllowsTheLowerMinimum()
    {
        var vpn = DispatchProxy.Create<IVpnService, SplitVpn>();
        ((SplitVpn)(object)vpn).Split = true;
        ServiceLocator.Initialize(new ServiceCollection().AddSingleton(vpn).BuildServiceProvider());

        // The lower minimum holds only because the registered VPN reports split mode.
        Assert.True(VpnMtu.IsValid(VpnMtu.SplitVpnMin));
        Assert.False(VpnMtu.IsValid(VpnMtu.SplitVpnMin - 1));
        Assert.False(VpnMtu.IsValid(VpnMtu.Max + 1));
        Assert.Equal(VpnMtu.SplitVpnMin, VpnMtu.GetMinMtu());
    }

    [Fact]
    public void Protector_RoundTripsAndRejectsOtherData()
    {
        var services = new ServiceCollection();
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        ServiceLocator.Initialize(services.BuildServiceProvider());

        var bytes = Protector.EncryptDataToBytes("{\"site\":\"a\"}");
        // Latin1 maps every byte to a char, so stored plaintext would show up here.
        Assert.DoesNotContain("site", System.Text.Encoding.Latin1.GetString(bytes));
        Assert.Equal("{\"site\":\"a\"}", Protector.DecryptData(bytes, out var tier));
        Assert.Equal(ProtectionTier.Current, tier);

        // One flipped bit must fail decryption and return null, as plain unprotected JSON does
        // too.
        bytes[^1] ^= 1;
        Assert.Null(Protector.DecryptData(bytes));
        Assert.Null(Protector.DecryptData(System.Text.Encoding.UTF8.GetBytes("{\"site\":\"a\"}")));
    }

    [Fact]
    public void Protector_WithoutProviderWritesNothing()
    {
        // With no data protection registered, the Encrypt calls return null instead of plain text.
        ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
        Assert.Null(Protector.EncryptDataToBytes("x"));
        Assert.Null(Protector.EncryptWgConfigData("x"));
    }
}
