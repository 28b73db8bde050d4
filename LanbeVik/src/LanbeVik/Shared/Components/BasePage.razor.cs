/*
 * Base class for Blazor pages that wires up shared startup work and gives pages error and loading
 * helpers. On the first render it loads the system watch lists once per process, restores the
 * login session, and, for a signed-in user, loads that user's data and starts the bridge
 * connection and status check in the background before connecting the client. SafeBlock wrappers
 * send any exception to a message popup and the log. LoadingSpin wrappers toggle IsLoading around
 * a piece of work. GetConnectionBadgeText builds the connection label from the client state and
 * the last bridge status.
 */
using Microsoft.AspNetCore.Components;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Services;
using System.Threading;

namespace LanbeVik.Shared.Components
{
    public class BasePage : ComponentBase
    {
        [Inject] private IIbBridgeStatusService IbBridgeStatusService { get; set; } = null!;
        [Inject] private IIbBridgeHostConnector IbBridgeHostConnector { get; set; } = null!;
        [Inject] private IWatchListsDataService WatchListsDataService { get; set; } = null!;
        [Inject] private UserDataService UserDataService { get; set; } = null!;
        [Inject] private AuthSessionService AuthSessionService { get; set; } = null!;
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorageService { get; set; } = null!;
        [Inject] private IBClient IBClient { get; set; } = null!;
        protected MessagePopup messagePopup = null!;
        protected ConfirmPopup confirmPopup = null!;
        /// <summary>
        /// Static, so it is shared by every page instance: 0 means the watch lists are not loaded
        /// (or the last load failed), and 1 means a load has been claimed.
        /// </summary>
        private static int _watchListsLoaded;



        protected bool IsLoading = false;
        /// <summary>
        /// Renders nothing of its own.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The whole startup sequence, including the base call, runs inside SafeBlock, so a
            // failure is shown in the popup instead of escaping the render.
            await SafeBlock(async () =>
            {
                await base.OnAfterRenderAsync(firstRender);

                if (firstRender)
                {
                    await LoadSystemWatchListsAsync();
                    // The connector is handed to IBClient before the session is restored, so the
                    // client has it before Connect runs below.
                    IBClient.SetBridgeHostConnector(IbBridgeHostConnector);
                    await AuthSessionService.InitializeAsync();
                    if (AuthSessionService.IsAuthenticated)
                    {
                        await UserDataService.LoadForCurrentUserAsync(false);
                        IBClient.CurrentUsername = AuthSessionService.Username;
                        // Discarded and not awaited, so the connect attempt and the status refresh
                        // run in the background while Connect proceeds.
                        _= SafeBlock(() => IbBridgeHostConnector.EnsureIbBridgeConnectedAsync(AuthSessionService.Username));
                        // Wrapped the same way, so a status failure is logged and shown.
                        _ = SafeBlock(() => RefreshIbBridgeStatusAsync());
                    }
                    else
                    {
                        IBClient.CurrentUsername = null;
                    }
                    // Runs for signed-in and anonymous users alike, after CurrentUsername has been
                    // set or cleared.
                    IBClient.Connect();
                }
            });
        }

        protected IbBridgeStatusInfo? IbBridgeStatus { get; private set; }

        private async Task LoadSystemWatchListsAsync(CancellationToken cancellationToken = default)
        {
            // Only the caller that changes the flag from 0 to 1 goes on to load; any other caller
            // returns at once.
            if (Interlocked.CompareExchange(ref _watchListsLoaded, 1, 0) != 0)
            {
                return;
            }

            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source cancels after 8 seconds or when the caller's token fires,
                // whichever comes first.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
                var rows = await WatchListsDataService.GetAllAsync(timeoutCts.Token);
                Model.MyModel.LoadSystemWatchListsFromDtoRows(rows);
            }
            catch
            {
                // Resetting the flag lets a later first render try again, and the empty list still
                // gives the model a defined state.
                Interlocked.Exchange(ref _watchListsLoaded, 0);
                Model.MyModel.LoadSystemWatchListsFromDtoRows(Array.Empty<LanbeVik.Shared.Contracts.WatchListRowDto>());
            }
        }

        /// <summary>
        /// Stores the status for GetConnectionBadgeText and passes the same snapshot to IBClient.
        /// It does not call StateHasChanged.
        /// </summary>
        protected async Task RefreshIbBridgeStatusAsync()
        {
            IbBridgeStatus = await IbBridgeStatusService.GetStatusAsync(AuthSessionService.Username);
            IBClient.UpdateBridgeStatusSnapshot(IbBridgeStatus);
        }

        /// <summary>
        /// The checks run in order: client not connected, connected without the bridge, bridge
        /// reported connected, otherwise bridge not connected. For example, with AppVersion "1.2"
        /// and a last-seen time 90 seconds ago, the result is 雲端橋接 v1.2（1 分鐘前）.
        /// </summary>
        protected string GetConnectionBadgeText()
        {
            if (!IBClient.IsConnected)
                return "未連線";

            if (!IBClient.CloudUsesIbBridge)
                return "已連線";

            if (IbBridgeStatus?.IsConnected == true)
            {
                var ver = string.IsNullOrWhiteSpace(IbBridgeStatus.AppVersion)
                    ? ""
                    : $" v{IbBridgeStatus.AppVersion}";
                var ago = FormatLastSeen(IbBridgeStatus.LastSeenUtc);
                return $"雲端橋接{ver}{ago}";
            }

            return "雲端橋接（未連線）";
        }

        /// <summary>
        /// A timestamp in the future is clamped to zero. For example, 30 seconds gives seconds, 90
        /// seconds gives 1 minute since (int)1.5 is 1, and 3 hours gives hours. A null value adds
        /// no text.
        /// </summary>
        private static string FormatLastSeen(DateTime? utc)
        {
            if (utc == null) return "";
            var diff = DateTime.UtcNow - utc.Value;
            if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
            if (diff < TimeSpan.FromMinutes(1))
                return $"（{Math.Max(0, (int)diff.TotalSeconds)} 秒前）";
            if (diff < TimeSpan.FromHours(1))
                return $"（{Math.Max(1, (int)diff.TotalMinutes)} 分鐘前）";
            return $"（{Math.Max(1, (int)diff.TotalHours)} 小時前）";
        }

        /// <summary>
        /// Catches every exception, reports it, and returns default(T), so the caller cannot tell a
        /// failure from a real default result.
        /// </summary>
        public async Task<T?> SafeBlock<T>(Func<Task<T>> func)
        {
            try
            {
                return await func();
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return default;
            }
        }

        public async Task SafeBlock(Func<Task> func)
        {
            try
            {
                await func();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public T? SafeBlock<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return default;
            }
        }

        /// <summary>
        /// When the popup has not been set, the exception is only logged and nothing is shown to
        /// the user.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (messagePopup == null)
            {
                LogTool.WriteLog("HandleException: messagePopup is null");
            }
            if (ex is HttpRequestException)
            {
                // Network failures get a fixed connectivity message, and every other exception
                // shows its own Message.
                messagePopup?.ShowPopup("Error", "Please check your internet connection");
            }
            else
            {
                messagePopup?.ShowPopup("Error", ex.Message);
            }
            LogTool.WriteEx(ex);
        }

        /// <summary>
        /// StateHasChanged runs before the work so the loading state can be drawn, and the finally
        /// block clears it even if the work throws. Exceptions are not caught here, so callers wrap
        /// this in SafeBlock when they need them handled.
        /// </summary>
        public async Task<T?> LoadingSpin<T>(Func<Task<T>> func)
        {
            IsLoading = true;
            StateHasChanged();
            try
            {
                return await func();
            }
            finally
            {
                IsLoading = false;
                StateHasChanged();
            }
        }

        public async Task LoadingSpin(Func<Task> func)
        {
            IsLoading = true;
            StateHasChanged();
            try
            {
                await func();
            }
            finally
            {
                IsLoading = false;
                StateHasChanged();
            }
        }

        public T? LoadingSpin<T>(Func<T> func)
        {
            IsLoading = true;
            StateHasChanged();
            try
            {
                return func();
            }
            finally
            {
                IsLoading = false;
                StateHasChanged();
            }
        }

        public void LoadingSpin(Action action)
        {
            IsLoading = true;
            StateHasChanged();
            try
            {
                action();
            }
            finally
            {
                IsLoading = false;
                StateHasChanged();
            }
        }
    }
}
