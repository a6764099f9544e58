/*
 * Holds an optional location choice of state, municipality, neighborhood and postal code, as ids
 * or names, where any part may be missing.
 */
namespace SOLMEVIO.AuthBroker.Core.Profiles;

public sealed record SolmevioAdministrativeLocationSelection(
    string? StateId = null,
    string? MunicipalityId = null,
    string? NeighborhoodId = null,
    string? StateName = null,
    string? MunicipalityName = null,
    string? NeighborhoodName = null,
    string? PostalCode = null)
{
    /// <summary>
    /// True when at least one of the seven fields is non-null, so an empty string counts as a
    /// value.
    /// </summary>
    public bool HasValues =>
        StateId is not null ||
        MunicipalityId is not null ||
        NeighborhoodId is not null ||
        StateName is not null ||
        MunicipalityName is not null ||
        NeighborhoodName is not null ||
        PostalCode is not null;
}
