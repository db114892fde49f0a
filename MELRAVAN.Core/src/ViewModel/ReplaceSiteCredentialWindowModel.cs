/*
 * Holds the site name and, for the current and incoming accounts, the avatar, name and email, each
 * as a notifying property. When an avatar download finishes, OnAvatarDownloaded raises change
 * notifications again only for the avatar properties whose URL equals the downloaded one. The view
 * then reloads the images already assigned to those properties.
 */
using Identity.Net.Mvvm;
using System;
using MELRAVAN.Common;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Profile;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// 替换站点凭证的确认弹窗 ViewModel。显示当前账号与待导入账号的头像 / 名称 /
    /// 邮箱，让用户清楚地确认替换。
    /// </summary>  
    internal class ReplaceSiteCredentialWindowModel : BaseCommand
    {
        private DefaultAvatar _curUserAvatar;
        private DefaultAvatar _newUserAvatar;

        public DefaultAvatar PropCurUserAvatar
        {
            get => _curUserAvatar;
            set => SetProperty(ref _curUserAvatar, value);
        }

        public DefaultAvatar PropNewUserAvatar
        {
            get => _newUserAvatar;
            set => SetProperty(ref _newUserAvatar, value);
        }

        private string _siteName;
        private string _curUserName;
        private string _newUserName;
        private string _curUserEmail;
        private string _newUserEmail;

        public string PropSiteName
        {
            get => _siteName;
            set => SetProperty(ref _siteName, value);
        }

        public string PropCurUserName
        {
            get => _curUserName;
            set => SetProperty(ref _curUserName, value);
        }

        public string PropNewUserName
        {
            get => _newUserName;
            set => SetProperty(ref _newUserName, value);
        }

        public string PropCurUserEmail
        {
            get => _curUserEmail;
            set => SetProperty(ref _curUserEmail, value);
        }

        public string PropNewUserEmail
        {
            get => _newUserEmail;
            set => SetProperty(ref _newUserEmail, value);
        }

        /// <summary>
        /// 头像下载完成回调。再触发一次属性变更，让界面重新读取头像。
        ///
        /// 回调可能在任意线程被调用，所以通过 Dispatcher 触发。
        ///
        /// 只响应与当前展示头像 url 精确匹配的下载。
        /// </summary>
        internal void OnAvatarDownloaded(string url)
        {
            // With no dispatcher nothing happens; if both avatars share the downloaded URL, both
            // properties are refreshed.
            Dispatcher?.Invoke(() =>
            {
                if (IsAvatarUrlMatch(_curUserAvatar, url))
                {
                    SetProperty(nameof(PropCurUserAvatar));
                }
                if (IsAvatarUrlMatch(_newUserAvatar, url))
                {
                    SetProperty(nameof(PropNewUserAvatar));
                }
            });
        }

        /// <summary>
        /// A null or empty downloaded URL never matches, even when the avatar's URL is also empty,
        /// and a null avatar never matches a non-empty URL. Comparison is ordinal, so a difference
        /// only in letter case is no match.
        /// </summary>
        internal static bool IsAvatarUrlMatch(DefaultAvatar avatar, string downloadedUrl)
        {
            return !string.IsNullOrEmpty(downloadedUrl)
                && string.Equals(avatar?.AvatarUrl, downloadedUrl, StringComparison.Ordinal);
        }
    }
}
