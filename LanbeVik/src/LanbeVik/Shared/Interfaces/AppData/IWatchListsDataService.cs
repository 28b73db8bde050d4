using LanbeVik.Shared.Contracts;

namespace LanbeVik.Shared.Interfaces.AppData;

/// <summary>
/// CRUD for WatchLists table.
/// One row per symbol; rows grouped by list_name.
/// </summary>
public interface IWatchListsDataService
{
    /// <summary>Loads all watchlist rows.</summary>
    Task<IReadOnlyList<WatchListRowDto>> GetAllAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Loads one row by its primary key ID.</summary>
    Task<WatchListRowDto?> GetByIdAsync(
        long id,
        CancellationToken cancellationToken = default);

    /// <summary>Inserts a new row and returns it.</summary>
    Task<WatchListRowDto> CreateAsync(
        WatchListRowDto row,
        CancellationToken cancellationToken = default);

    /// <summary>Updates an existing row.</summary>
    Task UpdateAsync(
        WatchListRowDto row,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes a row by its primary key ID.</summary>
    Task DeleteAsync(
        long id,
        CancellationToken cancellationToken = default);
}
