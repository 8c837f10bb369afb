/*
 * Catalog sort choices; ModIoClient.SortValue maps each one to a sort string, and Trending is sent
 * as "-popular".
 */
using System.Text.Json.Serialization;

namespace TeldeTec.Models;

public enum ModSort
{
    Trending,
    Newest,
    MostDownloaded,
    RecentlyUpdated
}
