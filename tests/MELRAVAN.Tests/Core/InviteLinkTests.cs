using System.Web;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.Credential;
using Xunit;

namespace MELRAVAN.Tests.Core;

public class InviteLinkTests
{
    /// <summary>
    /// The deep link's scheme and host; the path after it ("" or "idp") picks the gate's dn rules.
    /// </summary>
    private const string Deep = "identity-standard://identity-standard/";

    // The app's path for a deep link: decode, gate the hosts, then load the invite from url=.
    private static (EntryHostGate.Decision, ImportContext) Open(string link, string dn = null)
    {
        // One decode turns the encoded url= value into plain text, so the gate sees the inner
        // link's hosts.
        var decoded = HttpUtility.UrlDecode(link);
        var gate = EntryHostGate.Evaluate(decoded);
        var ctx = new ImportContext();
        if (gate.Allowed)
            ctx.LoadInviteData(decoded.Substring(decoded.IndexOf("url=") + 4), dn);
        return (gate, ctx);
    }

    [Fact]
    public void ShareLink_PassesGateAndLoadsInvite()
    {
        var (gate, ctx) = Open(Deep + "?url=" + HttpUtility.UrlEncode(
            "https://link.cloud.example/?id=L1&code=1234&a=api.cloud.example&ip=10.0.0.1&wifi=Office&ft=5"));

        Assert.True(gate.Allowed);
        var invite = ctx.InviteData;
        Assert.Equal("api.cloud.example", invite.Host);
        Assert.Equal("L1", invite.LinkId);
        Assert.Equal("1234", invite.VerifyCode);
        Assert.Equal("10.0.0.1", invite.GatewayIp);
        Assert.Equal("Office", invite.WifiSsid);
        Assert.True(invite.CanRemoteImportCloud());
        Assert.True(invite.CanPublicProxy);
        Assert.Equal(CredentialVersion.V2, invite.FetchCredentialVersion());
        // no share-link token: the old 1.0 schema
        Assert.Equal("1.0", ctx.SchemaVersion);
    }

    [Fact]
    public void OrgLink_UsesOrgLayoutAndUcsSelectsV3()
    {
        var (gate, ctx) = Open(Deep + "?url=" + HttpUtility.UrlEncode(
            "https://link.cloud.example/?oa=org.cloud.example&org=acme.com&src=ucs&type=code&code=99"));

        Assert.True(gate.Allowed);
        Assert.Equal("org.cloud.example", ctx.InviteData.OA);
        Assert.Equal("acme.com", ctx.InviteData.OrgDomain);
        // src=ucs selects the V3 credential.
        Assert.True(ctx.InviteData.IsCredentialV3);
        Assert.True(ctx.InviteData.IsNonIdpImport);
        // the share-link layout is not read for an org link
        Assert.Equal("", ctx.InviteData.Host);
    }

    [Fact]
    public void Gate_RejectsForeignHostsInOrderOaThenA()
    {
        // The link is left unencoded on purpose. Both hosts are foreign, the gate names oa first,
        // and a rejected link loads no invite.
        var (gate, ctx) = Open(Deep + "?url=https://x.cloud.example/?oa=evil.example&a=evil2.example");
        Assert.False(gate.Allowed);
        Assert.Equal("oa", gate.Param);
        Assert.Null(ctx.InviteData.LinkId);

        (gate, _) = Open(Deep + "?url=https://x.cloud.example/?id=1&a=api.cloud.example.evil.example");
        Assert.Equal(("a", "not-allow-listed"), (gate.Param, gate.ReasonCode));
    }

    [Fact]
    public void Gate_BindsDnToInnerHostOnIdpPathOnly()
    {
        // The inner a carries a port; dn is compared with its host alone.
        const string inner = "https://x.cloud.example/?id=1&a=corp.relay.example:443";
        // On the idp path, dn must equal the inner a host and end in an IdP suffix. A missing dn,
        // a mismatched dn, a non-IdP suffix, or a dn on the plain path each give their own reason
        // code.
        Assert.True(EntryHostGate.Evaluate(Deep + "idp?dn=corp.relay.example&url=" + inner).Allowed);

        var other = EntryHostGate.Evaluate(Deep + "idp?dn=other.relay.example&url=" + inner);
        Assert.Equal("dn-mismatch-inner-a", other.ReasonCode);
        Assert.Equal("dn-empty-on-idp-path", EntryHostGate.Evaluate(Deep + "idp?url=" + inner).ReasonCode);
        Assert.Equal("dn-non-idp-suffix", EntryHostGate.Evaluate(Deep + "idp?dn=corp.cloud.example&url=" + inner).ReasonCode);
        Assert.Equal("dn-on-non-idp-path", EntryHostGate.Evaluate(Deep + "?dn=corp.relay.example&url=" + inner).ReasonCode);
    }

    /// <summary>
    /// Matching ignores case, an https scheme, a port, a path or query after a scheme, and a
    /// trailing dot. A bare host with a path, another scheme, user info, a leading space, or a
    /// non-ASCII letter fails.
    /// </summary>
    [Theory]
    [InlineData("api.cloud.example", true)]
    [InlineData("https://API.Preview.Example:8443/x?y", true)]
    [InlineData("a.relay.example.", true)]
    [InlineData("cloud.example", false)]              // apex, not a subdomain
    [InlineData("evilcloud.example", false)]          // same letters, no dot
    [InlineData("api.cloud.example@evil.example", false)]
    [InlineData("ftp://api.cloud.example", false)]
    [InlineData("api.cloud.example/path", false)]
    [InlineData("api.cloud.exam\u0440le", false)]      // Cyrillic look-alike
    [InlineData(" api.cloud.example", false)]
    [InlineData(null, false)]
    public void HostAllowList_SuffixRules(string host, bool allowed)
    {
        Assert.Equal(allowed, HostAllowList.IsAllowed(host));
    }
}
