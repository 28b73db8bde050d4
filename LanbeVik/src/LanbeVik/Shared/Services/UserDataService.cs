/*
 * Tracks which user's data bundle has been loaded into the in-memory model, and runs loads and
 * saves through IUserDataPersistence. The marker _bundleAppliedForUserId is set by
 * LoadForCurrentUserAsync after a load completes, and unforced repeat loads for the same user are
 * skipped. Sign-out (an empty username on an auth change) and InvalidateLoadedBundle clear it.
 * Dispose unsubscribes from the auth event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanbeVik.Shared.Interfaces.AppData;

namespace LanbeVik.Shared.Services;

/// <summary>
/// 仅负责「确定当前 LanbeVik 用户」与「持久化 I/O」。
/// 业务代码只应使用内存中的 MyModel，禁止在登录后再从磁盘读一遍业务数据。
/// </summary>
public sealed class UserDataService : IDisposable
{
    private readonly IUserDataPersistence _persistence;
    private readonly AuthSessionService _auth;
    private readonly IBClient _ibClient;
    /// <summary>
    /// Null means no bundle counts as loaded; otherwise it is compared with the session username.
    /// </summary>
    private string? _bundleAppliedForUserId;

    public UserDataService(
        IUserDataPersistence persistence,
        AuthSessionService auth,
        IBClient ibClient)
    {
        LogTool.LogMethodEntry();
        _persistence = persistence;
        _auth = auth;
        _ibClient = ibClient;
        _auth.AuthStateChanged += OnAuthStateChanged;
    }

    private void OnAuthStateChanged()
    {
        // Only an empty username clears the marker. A switch straight to another user is still
        // caught by the user-id comparison in LoadForCurrentUserAsync.
        if (string.IsNullOrEmpty(_auth.Username))
        {
            _bundleAppliedForUserId = null;
        }
    }

    /// <summary>
    /// 为「当前会话用户」从持久化层加载一次并应用到 MyModel / IBClient；若用户未变且非 force 则跳过。
    /// 应在页面 OnAfterRenderAsync 或显式刷新时调用，而不是在每个业务方法里调用。
    /// </summary>
    public async Task LoadForCurrentUserAsync(bool force = false)
    {
        LogTool.LogMethodEntry();
        // The auth session is initialized before Username is read, so the user is known.
        await _auth.InitializeAsync();
        var userId = _auth.Username;
        if (string.IsNullOrEmpty(userId))
        {
            _bundleAppliedForUserId = null;
            return;
        }

        if (!force && _bundleAppliedForUserId == userId)
            return;

        await _persistence.LoadForUserAsync(userId, _ibClient, CancellationToken.None);
        // The marker is set only after the load finishes, so if the load throws it stays unchanged
        // and the next call tries again.
        _bundleAppliedForUserId = userId;
    }

    /// <summary>
    /// 在 Unicorn / GNB 等非持久化路径下丢弃「已载入 bundle」标记，避免重新登录 LanbeVik 时
    /// 因 _bundleAppliedForUserId 仍等于当前用户而跳过一次 LoadForUserAsync。
    /// </summary>
    public void InvalidateLoadedBundle()
    {
        _bundleAppliedForUserId = null;
    }

    public void Dispose()
    {
        _auth.AuthStateChanged -= OnAuthStateChanged;
    }

    /// <summary>将当前内存中的业务数据写回对应用户名的持久化存储。overrideUserId 为空则用认证会话中的用户名。再次登录时应由页面 LoadForCurrentUserAsync 从磁盘重新读入。</summary>
    public async Task SaveCurrentUserAsync(string? overrideUserId = null)
    {
        LogTool.LogMethodEntry();
        var uid = overrideUserId;
        // An override user id wins; an empty override is treated the same as null.
        if (string.IsNullOrEmpty(uid))
        {
            await _auth.InitializeAsync();
            uid = _auth.Username;
        }

        // With no user at all, nothing is saved and no error is raised.
        if (string.IsNullOrEmpty(uid))
            return;

        await _persistence.SaveForUserAsync(uid, _ibClient, CancellationToken.None);
    }
}
