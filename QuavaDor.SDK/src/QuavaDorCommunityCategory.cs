using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaDor.SDK;

/// <summary>How a watch application is grouped in a Community catalog.</summary>
public enum QuavaDorCommunityCategory
{
    Utility,
    Gameplay,
    Social,
    Accessibility,
    Developer,
    Other,
}
