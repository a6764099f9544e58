/*
 * Holds optional person attributes, each null when unknown, and merges one set over another.
 * HasValues tells whether any attribute is set. Overlay copies the record, and each non-null field
 * of its argument replaces the matching field.
 */
namespace SOLMEVIO.AuthBroker.Core.Profiles
{
    public sealed record InstitutionalProfile(
    string? EmployeeNumber = null,
    string? DisplayName = null,
    string? GivenName = null,
    string? Surname = null,
    string? Email = null,
    string? EmployeeType = null,
    string? JobTitle = null,
    string? Department = null,
    string? StreetAddress = null,
    string? City = null,
    string? State = null,
    string? PostalCode = null,
    InstitutionalGender? Gender = null,
    byte[]? ThumbnailPhoto = null)
    {
        /// <summary>
        /// Counts an empty string or empty photo array as a value, because only null is checked.
        /// </summary>
        public bool HasValues =>
            EmployeeNumber is not null ||
            DisplayName is not null ||
            GivenName is not null ||
            Surname is not null ||
            Email is not null ||
            EmployeeType is not null ||
            JobTitle is not null ||
            Department is not null ||
            StreetAddress is not null ||
            City is not null ||
            State is not null ||
            PostalCode is not null ||
            Gender.HasValue ||
            ThumbnailPhoto is not null;

        /// <summary>
        /// Example: this has City "A" and Email "x", values has City "B" and Email null, so the
        /// result has City "B" and Email "x". A null field in values can never clear a value.
        /// </summary>
        public InstitutionalProfile Overlay(InstitutionalProfile? values)
        {
            // Returns the same instance, not a copy.
            if (values is null)
                return this;

            // Builds a new record, but the photo array is shared by reference, not cloned.
            return this with
            {
                EmployeeNumber = values.EmployeeNumber ?? EmployeeNumber,
                DisplayName = values.DisplayName ?? DisplayName,
                GivenName = values.GivenName ?? GivenName,
                Surname = values.Surname ?? Surname,
                Email = values.Email ?? Email,
                EmployeeType = values.EmployeeType ?? EmployeeType,
                JobTitle = values.JobTitle ?? JobTitle,
                Department = values.Department ?? Department,
                StreetAddress = values.StreetAddress ?? StreetAddress,
                City = values.City ?? City,
                State = values.State ?? State,
                PostalCode = values.PostalCode ?? PostalCode,
                Gender = values.Gender ?? Gender,
                ThumbnailPhoto = values.ThumbnailPhoto ?? ThumbnailPhoto
            };
        }
    }

}
