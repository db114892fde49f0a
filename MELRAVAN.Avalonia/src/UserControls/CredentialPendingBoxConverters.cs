using System.Text;
using Avalonia.Data.Converters;
using MELRAVAN.Common.Error;
using Identity.Net;

namespace MELRAVAN.Avalonia.View.UserControls;

/// <summary>
/// <see cref="CredentialErrorType"/> への変換器。<c>CredentialPendingBox</c> と
/// <c>CredentialFailBox</c> の詳細テキスト生成を共有する。
/// </summary>
internal static class CredentialPendingBoxConverters
{
    /// <summary>エラー種別から詳細テキストのリソースキーを選択する</summary>
    internal static string DetailTextKey(CredentialErrorType t) => t switch
    {
        CredentialErrorType.UcsResign => "error.ucs.re_sign",
        CredentialErrorType.ServiceUnavailable => "error.ucs.service_unavailable",
        _ => "error.network_error",
    };

    /// <summary>詳細テキスト（エラー種別ごとに現地化済みリソースを返す）</summary>
    public static readonly IValueConverter ErrorTypeToDetailText =
        new FuncValueConverter<CredentialErrorType, string>(
            t => Resource.GetString(DetailTextKey(t)));

    /// <summary>アクションボタンテキスト</summary>
    public static readonly IValueConverter ErrorTypeToActionText =
        new FuncValueConverter<CredentialErrorType, string>(
            _ => Resource.GetString("dashboard.sign_in.fail.action"));
}
