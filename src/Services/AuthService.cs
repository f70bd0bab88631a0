/*
 * Logs in through ApiService, keeps the returned membership expiry in memory and caches the OpenID
 * in settings. IsMemberValid judges only the expiry from the latest answered login.
 */
using System;
using System.Threading.Tasks;
using CloudSentinel.Client.Data;

namespace CloudSentinel.Client.Services
{
    /// <summary>
    /// 登录、缓存 OpenID 与会员验证
    /// </summary>
    public class AuthService
    {
        private readonly ApiService _apiService;
        private readonly LocalDatabase _db;
        private DateTimeOffset? _memberExpireAt;

        public AuthService(ApiService apiService, LocalDatabase db)
        {
            _apiService = apiService;
            _db = db;
        }

        public string LastErrorMessage { get; private set; }

        public string GetCachedOpenId()
        {
            return _db.GetSetting("openId");
        }

        public async Task<bool> Login(string openId, string password)
        {
            (bool success, _memberExpireAt, LastErrorMessage) = await _apiService.Login(openId, password);
            if (success)
            {
                _db.SetSetting("openId", openId);
            }
            return success;
        }

        public bool IsMemberValid()
        {
            // A null expiry compares as false, so it counts as no membership.
            if (_memberExpireAt > DateTimeOffset.UtcNow)
            {
                return true;
            }
            LastErrorMessage = _memberExpireAt == null ? "该账号未开通会员" : $"会员已于 {_memberExpireAt.Value.ToLocalTime():yyyy-MM-dd} 到期";
            return false;
        }
    }
}
