/*
 * Pulls a small set of profile facts out of SOLMEVIO HTML pages and JSON page-method payloads by
 * plain string scanning rather than a DOM parser. Each public Parse method finds elements by fixed
 * element ids. It runs the raw markup through NormalizeText, then through Limit and a casing
 * normalizer, and builds an InstitutionalProfile, returning null when that profile reports no
 * values. The staff header and student parsers first compare the page's six-digit number with the
 * caller's and return null on any mismatch. Location parsing can take a selection from
 * ParseAdministrativeLocationSelection and catalog JSON, whose names win over the options selected
 * in the HTML. All members are static and share no state.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace SOLMEVIO.AuthBroker.Core.Profiles;

/// <summary>
/// Selects conservative, page-specific facts from authenticated SOLMEVIO responses.
///
/// The staff and professor payroll header methods are named only for call-site
/// clarity; the returned fragments have identical shapes for empleado and
/// docente accounts. A header response is accepted only when its identity
/// matches the expected employee number.
/// </summary>
public static class SolmevioProfileParser
{
    /// <summary>
    /// Element ids looked up as id="..." or id='...', ignoring case; a lookup only succeeds when
    /// the id sits inside the opening tag of the expected element kind.
    /// </summary>
    private const string AdministrativeNameId = "ctl00_contenedor_decEncabezado_lblNombre";
    private const string EmployeeTypeId = "ctl00_contenedor_decEncabezado_lblIndicadorValue";
    private const string EmailId = "ctl00_contenedor_decEncabezado_lblCorreo";
    private const string JobTitleId = "ctl00_contenedor_decEncabezado_lblPuesto";
    private const string DepartmentId = "ctl00_contenedor_decEncabezado_lblDependencia";
    private const string AdministrativeGivenNameId = "ctl00_contenedor_txtNombre";
    private const string AdministrativePaternalSurnameId = "ctl00_contenedor_txtApaterno";
    private const string AdministrativeMaternalSurnameId = "ctl00_contenedor_txtAmaterno";
    private const string AdministrativeGenderId = "ctl00_contenedor_ddlsexo";
    /// <summary>
    /// Form-field name of the gender select, used only when no select carries
    /// AdministrativeGenderId.
    /// </summary>
    private const string AdministrativeGenderName = "ctl00$contenedor$ddlsexo";
    private const string AdministrativeStreetId = "ctl00_contenedor_txtCalle";
    private const string AdministrativeExteriorNumberId = "ctl00_contenedor_txtNoExt";
    private const string AdministrativeInteriorNumberId = "ctl00_contenedor_txtNoInt";
    private const string AdministrativePostalCodeId = "ctl00_contenedor_txtCP";
    private const string AdministrativeStateId = "ctl00_contenedor_ddlEstado";
    private const string AdministrativeCityId = "ctl00_contenedor_ddlLocalidad";
    private const string AdministrativeNeighborhoodId = "ctl00_contenedor_ddlColonia";
    private const string MenuNameId = "ctl00_lblNombreUsuario";
    private const string StudentNumberId = "ctl00_contenedor_HistorialAlumno1_lblClaveAlumnoHP";
    private const string StudentGivenNameId = "ctl00_contenedor_HistorialAlumno1_lblNombreAlumnoHP";
    private const string StudentPaternalSurnameId = "ctl00_contenedor_HistorialAlumno1_lblApPatAlumnoHP";
    private const string StudentMaternalSurnameId = "ctl00_contenedor_HistorialAlumno1_lblApMatAlumnoHP";
    private const string StudentEmailId = "ctl00_contenedor_HistorialAlumno1_lblCorreoAlumnoHP";
    private const string StudentCareerId = "ctl00_contenedor_HistorialAlumno1_Header1_lblCarrera";
    private const string StudentStreetId = "ctl00_contenedor_HistorialAlumno1_lblDomicilioAlumnoHP";
    private const string StudentNeighborhoodId = "ctl00_contenedor_HistorialAlumno1_lblColoniaAlumnoHP";
    private const string StudentStateId = "ctl00_contenedor_HistorialAlumno1_lblEstadoAlumnoHP";
    private const string StudentCityId = "ctl00_contenedor_HistorialAlumno1_lblCiudadAlumnoHP";
    private const string StudentMunicipalityId = "ctl00_contenedor_HistorialAlumno1_lblDeloMunAlumnoHP";
    private const string StudentPostalCodeId = "ctl00_contenedor_HistorialAlumno1_lblCPAlumnoHP";
    private const string StudentGenderId = "ctl00_contenedor_HistorialAlumno1_lblSexoAlumnoHP";

    public static InstitutionalProfile? ParseAdministrative(
        string html,
        string expectedEmployeeNumber) => ParseStaffHeader(html, expectedEmployeeNumber);

    public static InstitutionalProfile? ParseProfessorPayroll(
        string html,
        string expectedEmployeeNumber) => ParseStaffHeader(html, expectedEmployeeNumber);

    /// <summary>
    /// Throws on null html or a blank expected number; every other failure, including a header for
    /// a different account, gives null instead of a partial profile.
    /// </summary>
    private static InstitutionalProfile? ParseStaffHeader(
        string html,
        string expectedEmployeeNumber)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedEmployeeNumber);

        // The name span must read as six digits, " - ", and a name, for example "123456 - SOME
        // NAME". The digits must equal expectedEmployeeNumber exactly, so an expected value with
        // padding or spaces never matches.
        if (!TrySplitAdministrativeIdentity(
                ExtractSpanText(html, AdministrativeNameId),
                out var employeeNumber,
                out var fullName) ||
            !string.Equals(employeeNumber, expectedEmployeeNumber, StringComparison.Ordinal))
        {
            return null;
        }

        // Arguments are positional: number, display name, given name, last name, email, employee
        // type, job title, department, address, municipality, state, postal code, gender, and a
        // final field this class always leaves null. Job title and department over 64 characters
        // become null rather than being shortened.
        var profile = new InstitutionalProfile(
            employeeNumber,
            NormalizeTitle(fullName, 256),
            null,
            null,
            NormalizeEmail(ExtractSpanText(html, EmailId)),
            NormalizeSentence(ExtractSpanText(html, EmployeeTypeId), 256),
            NormalizeTitle(ExtractSpanText(html, JobTitleId), 64),
            NormalizeTitle(ExtractSpanText(html, DepartmentId), 64),
            null,
            null,
            null,
            null,
            null,
            null);
        
        return profile.HasValues ? profile : null;
    }

    /// <summary>
    /// Reads only the user-name label from the menu. With no expected number, this method does not
    /// tie the name to any account.
    /// </summary>
    public static InstitutionalProfile? ParseMenu(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        var profile = new InstitutionalProfile(
            null,
            NormalizeTitle(ExtractSpanText(html, MenuNameId), 256),
            null,
            null,
            null, null, null, null, null, null, null, null, null, null);
        return profile.HasValues ? profile : null;
    }

    /// <summary>
    /// Builds the name from input values and gender from the selected option's value, not its text;
    /// the result carries no institutional number.
    /// </summary>
    public static InstitutionalProfile? ParseAdministrativePersonal(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        var givenName = NormalizeName(
            ExtractInputValue(html, AdministrativeGivenNameId),
            64);
        var paternalSurname = NormalizeSurname(
            ExtractInputValue(html, AdministrativePaternalSurnameId),
            64);
        var maternalSurname = NormalizeSurname(
            ExtractInputValue(html, AdministrativeMaternalSurnameId),
            64);
        // The joined surnames go through the 64-character limit again. For example, a 40-character
        // paternal and a 30-character maternal surname join to 71 characters, so lastName becomes
        // null and the display name holds only the given name.
        var lastName = NormalizeSurname(
            JoinNonEmpty(" ", paternalSurname, maternalSurname),
            64);
        var displayName = NormalizeName(JoinNonEmpty(" ", givenName, lastName), 256);
        var profile = new InstitutionalProfile(
            null,
            displayName,
            givenName,
            lastName,
            null, null, null, null, null, null, null, null,
            ParseStaffGender(ExtractSelectedOptionValue(
                html, AdministrativeGenderId, AdministrativeGenderName)),
            null);

        return profile.HasValues ? profile : null;
    }

    /// <summary>
    /// HTML-only form, where each location field comes from the page's own inputs and selected
    /// options.
    /// </summary>
    public static InstitutionalProfile? ParseAdministrativeLocation(string html)
    {
        return ParseAdministrativeLocation(html, null, null, null);
    }

    /// <summary>
    /// For each field the first non-blank source wins, in this order: the selection's name, a name
    /// resolved from the catalog JSON, and then the HTML. Every argument except html may be null.
    /// </summary>
    public static InstitutionalProfile? ParseAdministrativeLocation(
        string html,
        SolmevioAdministrativeLocationSelection? selection,
        string? localitiesJson,
        string? neighborhoodsJson)
    {
        ArgumentNullException.ThrowIfNull(html);

        // The street keeps up to 512 characters and each house number up to 32; a longer value is
        // dropped, not cut.
        var street = NormalizeTitle(
            ExtractInputValue(html, AdministrativeStreetId),
            512);
        var exteriorNumber = NormalizeAddressUnit(
            ExtractInputValue(html, AdministrativeExteriorNumberId));
        var interiorNumber = NormalizeAddressUnit(
            ExtractInputValue(html, AdministrativeInteriorNumberId));
        var streetLine = BuildAdministrativeStreetLine(
            street, exteriorNumber, interiorNumber);
        var neighborhood = NormalizeTitle(
            FirstNonEmpty(
                selection?.NeighborhoodName,
                ResolveNeighborhoodName(neighborhoodsJson, selection),
                ExtractSelectedOptionText(
                    html, AdministrativeNeighborhoodId)),
            256);
        var municipality = NormalizeTitle(
            FirstNonEmpty(
                selection?.MunicipalityName,
                ResolveLocalityName(localitiesJson, selection),
                ExtractSelectedOptionText(html, AdministrativeCityId)),
            128);
        // The state has no catalog JSON. A non-blank selection StateId is looked up among the
        // state select's option values instead.
        var state = NormalizeTitle(
            FirstNonEmpty(
                selection?.StateName,
                ExtractOptionTextByValue(
                    html,
                    AdministrativeStateId,
                    selection?.StateId),
                ExtractSelectedOptionText(html, AdministrativeStateId)),
            128);
        // The selection's postal code comes before the input's. Four-digit codes are left-padded
        // with a zero.
        var postalCode = NormalizePostalCode(FirstNonEmpty(
            selection?.PostalCode,
            ExtractInputValue(html, AdministrativePostalCodeId)));
        // Only the street line and the neighborhood become address lines. With municipality and
        // city both null, BuildStreetAddress sees them as equal and adds neither.
        var profile = new InstitutionalProfile(
            null, null, null, null, null, null, null, null,
            BuildStreetAddress(streetLine, neighborhood, null, null),
            municipality,
            state,
            postalCode,
            null,
            null);

        return profile.HasValues ? profile : null;
    }

    /// <summary>
    /// Expects an object whose "d" property is an array of rows and returns the first row that
    /// passes the postal-code filter and has any value. An expectedPostalCode that does not
    /// normalize, such as null or "ABC", turns the filter off, so the first row with values is
    /// taken.
    /// </summary>
    public static SolmevioAdministrativeLocationSelection? ParseAdministrativeLocationSelection(
        string json,
        string? expectedPostalCode)
    {
        ArgumentNullException.ThrowIfNull(json);
        var expected = NormalizePostalCode(expectedPostalCode);

        try
        {
            using var document = JsonDocument.Parse(json);
            if (!TryGetPageMethodArray(document.RootElement, out var items))
            {
                return null;
            }

            foreach (var item in items.EnumerateArray())
            {
                // A row without a usable p_Cp normalizes to null, so it is skipped whenever a
                // filter is active.
                var postalCode = NormalizePostalCode(GetJsonString(item, "p_Cp"));
                if (expected is not null && !string.Equals(
                        postalCode, expected, StringComparison.Ordinal))
                {
                    continue;
                }

                // Ids must be 1 to 32 ASCII letters or digits. The neighborhood name is taken from
                // p_NombreColonia, then p_NombreAsentamiento, then p_Nombre.
                var selection = new SolmevioAdministrativeLocationSelection(
                    NormalizeCatalogId(GetJsonString(item, "p_IdEstado")),
                    NormalizeCatalogId(GetJsonString(item, "p_IdMunicipio")),
                    NormalizeCatalogId(GetJsonString(item, "p_IdCP")),
                    Limit(GetJsonString(item, "p_NombreEstado"), 128),
                    Limit(GetJsonString(item, "p_NombreMunicipio"), 128),
                    Limit(FirstNonEmpty(
                        GetJsonString(item, "p_NombreColonia"),
                        GetJsonString(item, "p_NombreAsentamiento"),
                        GetJsonString(item, "p_Nombre")), 256),
                    postalCode);
                if (selection.HasValues)
                {
                    return selection;
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON yields null instead of throwing, like a payload with the wrong shape.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Throws on null html or a blank expected number. The student number span must trim to exactly
    /// six ASCII digits and equal the expected value ordinally, or the method returns null.
    /// </summary>
    public static InstitutionalProfile? ParseStudent(
        string html,
        string expectedStudentNumber)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedStudentNumber);

        var studentNumber = NormalizeInstitutionalNumber(
            ExtractSpanText(html, StudentNumberId));
        if (!string.Equals(studentNumber, expectedStudentNumber, StringComparison.Ordinal))
        {
            return null;
        }

        // Given names and surnames are capped at 64 characters and the combined display name at
        // 256, as on the administrative personal page.
        var givenName = NormalizeName(ExtractSpanText(html, StudentGivenNameId), 64);
        var paternalSurname = NormalizeSurname(
            ExtractSpanText(html, StudentPaternalSurnameId), 64);
        var maternalSurname = NormalizeSurname(
            ExtractSpanText(html, StudentMaternalSurnameId), 64);
        var lastName = NormalizeSurname(
            JoinNonEmpty(" ", paternalSurname, maternalSurname), 64);
        var displayName = NormalizeName(JoinNonEmpty(" ", givenName, lastName), 256);
        var street = NormalizeTitle(ExtractSpanText(html, StudentStreetId), 512);
        var neighborhood = NormalizeTitle(
            ExtractSpanText(html, StudentNeighborhoodId), 256);
        var city = NormalizeTitle(ExtractSpanText(html, StudentCityId), 128);
        var municipality = NormalizeTitle(
            ExtractSpanText(html, StudentMunicipalityId), 128);
        // Municipality is written as an address line only when it differs from city, ignoring
        // case.
        var studentAddress = BuildStreetAddress(street, neighborhood, municipality, city);
        // The employee type is always the literal "Alumno" and the job title comes from the career
        // label. The locality field uses city, or municipality when city is null. Department is
        // always null for students.
        var profile = new InstitutionalProfile(
            studentNumber,
            displayName,
            givenName,
            lastName,
            NormalizeEmail(ExtractSpanText(html, StudentEmailId)),
            "Alumno",
            BuildStudentJobTitle(ExtractSpanText(html, StudentCareerId)),
            null,
            studentAddress,
            city ?? municipality,
            NormalizeTitle(ExtractSpanText(html, StudentStateId), 128),
            NormalizePostalCode(ExtractSpanText(html, StudentPostalCodeId)),
            ParseStudentGender(ExtractSpanText(html, StudentGenderId)),
            null);

        return profile.HasValues ? profile : null;
    }

    /// <summary>
    /// Both out values are null on every failing path; the caller only reads them after a true
    /// result.
    /// </summary>
    private static bool TrySplitAdministrativeIdentity(
        string? value,
        out string? employeeNumber,
        out string? displayName)
    {
        employeeNumber = null;
        displayName = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var separator = value.IndexOf(" - ", StringComparison.Ordinal);
        // IndexOf returns the first " - ". Requiring it at index 6 rejects shorter or longer
        // prefixes: "12345 - X" has it at 5 and fails.
        if (separator != 6)
        {
            return false;
        }

        var candidateNumber = value[..separator];
        // Skipping 3 characters steps over " - ". A name that is blank after trimming fails below.
        var candidateName = value[(separator + 3)..].Trim();
        if (candidateNumber.Length != 6 ||
            !candidateNumber.All(char.IsAsciiDigit) ||
            string.IsNullOrWhiteSpace(candidateName))
        {
            return false;
        }

        employeeNumber = candidateNumber;
        displayName = candidateName;
        return true;
    }

    /// <summary>
    /// Tries double-quoted and then single-quoted id markers. It returns the normalized text
    /// between the span's opening tag and the first "&lt;/span" after it, or null when no span with
    /// that id is found.
    /// </summary>
    private static string? ExtractSpanText(string html, string id)
    {
        foreach (var quote in new[] { '"', '\'' })
        {
            var marker = $"id={quote}{id}{quote}";
            var searchIndex = 0;
            while (searchIndex < html.Length)
            {
                var markerIndex = html.IndexOf(
                    marker,
                    searchIndex,
                    StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    break;
                }

                // Searches backward from the marker. The span is accepted only if its "<span"
                // comes after the last '>' before the marker, which means the marker lies inside
                // that span's opening tag. When neither is found, both are -1 and the test fails.
                var spanStart = html.LastIndexOf("<span", markerIndex, StringComparison.OrdinalIgnoreCase);
                var previousTagClose = html.LastIndexOf('>', markerIndex);
                if (spanStart > previousTagClose)
                {
                    var contentStart = html.IndexOf('>', markerIndex);
                    var contentEnd = contentStart < 0
                        ? -1
                        : html.IndexOf(
                            "</span",
                            contentStart + 1,
                            StringComparison.OrdinalIgnoreCase);
                    // An unterminated tag or span is not accepted. The scan moves on to later
                    // occurrences of the same marker.
                    if (contentStart >= 0 && contentEnd >= 0)
                    {
                        return NormalizeText(
                            html[(contentStart + 1)..contentEnd]);
                    }
                }

                searchIndex = markerIndex + marker.Length;
            }
        }

        return null;
    }

    /// <summary>
    /// A missing input gives null. An input without a value attribute becomes an empty string,
    /// which NormalizeText also turns into null.
    /// </summary>
    private static string? ExtractInputValue(string html, string id)
    {
        var inputTag = FindOpeningTag(html, "input", id);
        return inputTag is null
            ? null
            : NormalizeText(ExtractAttributeValue(inputTag, "value") ?? string.Empty);
    }

    /// <summary>
    /// Returns the visible text of the chosen option in the select with the given id, or null when
    /// the select or its closing tag cannot be found.
    /// </summary>
    private static string? ExtractSelectedOptionText(string html, string id)
    {
        var selectTag = FindOpeningTag(html, "select", id);
        if (selectTag is null)
        {
            return null;
        }

        // Finds the select again by searching for the first occurrence of its exact opening-tag
        // text, then scans only the markup up to the next "</select".
        var selectStart = html.IndexOf(
            selectTag,
            StringComparison.OrdinalIgnoreCase);
        var selectContentStart = selectStart + selectTag.Length;
        var selectEnd = html.IndexOf(
            "</select",
            selectContentStart,
            StringComparison.OrdinalIgnoreCase);
        if (selectStart < 0 || selectEnd < 0)
        {
            return null;
        }

        var selectHtml = html[selectContentStart..selectEnd];
        // A value attribute on the select tag itself acts as an extra hint for which option is
        // selected.
        var selectedValue = ExtractAttributeValue(selectTag, "value");
        var visibleOptions = new List<string>();
        var cursor = 0;
        while (cursor < selectHtml.Length)
        {
            var optionStart = selectHtml.IndexOf(
                "<option",
                cursor,
                StringComparison.OrdinalIgnoreCase);
            if (optionStart < 0)
            {
                break;
            }

            // An option without '>' or "</option" ends the scan, but options already collected
            // still count for the single-option fallback.
            var optionContentStart = selectHtml.IndexOf('>', optionStart);
            var optionEnd = optionContentStart < 0
                ? -1
                : selectHtml.IndexOf(
                    "</option",
                    optionContentStart + 1,
                    StringComparison.OrdinalIgnoreCase);
            if (optionContentStart < 0 || optionEnd < 0)
            {
                break;
            }

            var openingTag = selectHtml[optionStart..(optionContentStart + 1)];
            var text = NormalizeText(
                selectHtml[(optionContentStart + 1)..optionEnd]);
            var value = ExtractAttributeValue(openingTag, "value");
            // Options whose text starts with "Seleccione" count as placeholders. Like options with
            // no text, they are never returned, even when marked selected.
            var isPlaceholder = text is not null &&
                text.StartsWith("Seleccione", StringComparison.OrdinalIgnoreCase);
            if (text is not null && !isPlaceholder)
            {
                visibleOptions.Add(text);
            }

            // The first other option in document order that is marked selected, or whose value
            // equals a value attribute on the select tag, wins.
            if (text is not null && !isPlaceholder &&
                (HasAttribute(openingTag, "selected") ||
                 (selectedValue is not null && string.Equals(
                     value,
                     selectedValue,
                     StringComparison.Ordinal))))
            {
                return text;
            }

            // Resumes just past "</option". The remaining '>' is harmless because the next search
            // looks for "<option".
            cursor = optionEnd + "</option".Length;
        }

        // With no marked option but a placeholder, the only non-placeholder option is used. Zero or
        // several candidates give null.
        return visibleOptions is [var onlyOption]
            ? onlyOption
            : null;
    }

    /// <summary>
    /// Like ExtractSelectedOptionText, but returns the option's value attribute. It can find the
    /// select by name as well as id, does not need closing option tags, and has no placeholder or
    /// single-option fallback.
    /// </summary>
    private static string? ExtractSelectedOptionValue(
        string html,
        string id,
        string name)
    {
        var selectTag = FindOpeningTag(html, "select", id) ??
                        FindOpeningTagByAttribute(html, "select", "name", name);
        if (selectTag is null)
        {
            return null;
        }

        var selectStart = html.IndexOf(
            selectTag,
            StringComparison.OrdinalIgnoreCase);
        var selectContentStart = selectStart + selectTag.Length;
        var selectEnd = html.IndexOf(
            "</select",
            selectContentStart,
            StringComparison.OrdinalIgnoreCase);
        if (selectStart < 0 || selectEnd < 0)
        {
            return null;
        }

        var selectedValue = ExtractAttributeValue(selectTag, "value");
        var selectHtml = html[selectContentStart..selectEnd];
        var cursor = 0;
        while (cursor < selectHtml.Length)
        {
            var optionStart = selectHtml.IndexOf(
                "<option",
                cursor,
                StringComparison.OrdinalIgnoreCase);
            if (optionStart < 0)
            {
                break;
            }

            var optionContentStart = selectHtml.IndexOf('>', optionStart);
            if (optionContentStart < 0)
            {
                break;
            }

            var openingTag = selectHtml[optionStart..(optionContentStart + 1)];
            var value = ExtractAttributeValue(openingTag, "value");
            // Stops at the first option that is marked selected or matches the select's value. If
            // that option's value is empty, the result is null rather than a later option.
            if (value is not null &&
                (HasAttribute(openingTag, "selected") ||
                 (selectedValue is not null &&
                  string.Equals(value, selectedValue, StringComparison.Ordinal))))
            {
                return NormalizeText(value);
            }

            cursor = optionContentStart + 1;
        }

        return null;
    }

    /// <summary>
    /// Returns the text of the first option whose decoded value equals expectedValue ordinally. A
    /// blank expectedValue returns null without scanning.
    /// </summary>
    private static string? ExtractOptionTextByValue(
        string html,
        string id,
        string? expectedValue)
    {
        if (string.IsNullOrWhiteSpace(expectedValue))
        {
            return null;
        }

        var selectTag = FindOpeningTag(html, "select", id);
        if (selectTag is null)
        {
            return null;
        }

        var selectStart = html.IndexOf(
            selectTag,
            StringComparison.OrdinalIgnoreCase);
        var selectContentStart = selectStart + selectTag.Length;
        var selectEnd = html.IndexOf(
            "</select",
            selectContentStart,
            StringComparison.OrdinalIgnoreCase);
        if (selectStart < 0 || selectEnd < 0)
        {
            return null;
        }

        var selectHtml = html[selectContentStart..selectEnd];
        var cursor = 0;
        while (cursor < selectHtml.Length)
        {
            var optionStart = selectHtml.IndexOf(
                "<option",
                cursor,
                StringComparison.OrdinalIgnoreCase);
            if (optionStart < 0)
            {
                break;
            }

            var optionContentStart = selectHtml.IndexOf('>', optionStart);
            var optionEnd = optionContentStart < 0
                ? -1
                : selectHtml.IndexOf(
                    "</option",
                    optionContentStart + 1,
                    StringComparison.OrdinalIgnoreCase);
            if (optionContentStart < 0 || optionEnd < 0)
            {
                break;
            }

            var openingTag = selectHtml[optionStart..(optionContentStart + 1)];
            if (string.Equals(
                    ExtractAttributeValue(openingTag, "value"),
                    expectedValue,
                    StringComparison.Ordinal))
            {
                return NormalizeText(
                    selectHtml[(optionContentStart + 1)..optionEnd]);
            }

            cursor = optionEnd + "</option".Length;
        }

        return null;
    }

    /// <summary>
    /// Needs both the JSON and the selection's MunicipalityId. Rows match on Id_Municipio, and also
    /// on ID_Estado when the selection has a StateId.
    /// </summary>
    private static string? ResolveLocalityName(
        string? json,
        SolmevioAdministrativeLocationSelection? selection)
    {
        if (string.IsNullOrWhiteSpace(json) ||
            string.IsNullOrWhiteSpace(selection?.MunicipalityId))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (!TryGetPageMethodArray(document.RootElement, out var items))
            {
                return null;
            }

            foreach (var item in items.EnumerateArray())
            {
                if (!string.Equals(
                        NormalizeCatalogId(GetJsonString(item, "Id_Municipio")),
                        selection.MunicipalityId,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                if (selection.StateId is not null &&
                    !string.Equals(
                        NormalizeCatalogId(GetJsonString(item, "ID_Estado")),
                        selection.StateId,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                // Returns the first matching row's "Nombre" untrimmed, even if it is null;
                // FirstNonEmpty in the caller then falls back to the HTML.
                return GetJsonString(item, "Nombre");
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Any row whose p_IdCP equals the selection's NeighborhoodId wins at once. Otherwise names
    /// from rows sharing the selection's postal code are gathered, and rows without p_Nombre are
    /// skipped in both cases.
    /// </summary>
    private static string? ResolveNeighborhoodName(
        string? json,
        SolmevioAdministrativeLocationSelection? selection)
    {
        if (string.IsNullOrWhiteSpace(json) || selection is null)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (!TryGetPageMethodArray(document.RootElement, out var items))
            {
                return null;
            }

            // For example, with no NeighborhoodId and two named rows for the same postal code, the
            // list holds two names and the method returns null.
            var postalCodeMatches = new List<string>();
            foreach (var item in items.EnumerateArray())
            {
                var neighborhoodId = NormalizeCatalogId(
                    GetJsonString(item, "p_IdCP"));
                var postalCode = NormalizePostalCode(
                    GetJsonString(item, "p_Cp"));
                var name = GetJsonString(item, "p_Nombre");
                if (name is null)
                {
                    continue;
                }

                if (selection.NeighborhoodId is not null &&
                    string.Equals(
                        neighborhoodId,
                        selection.NeighborhoodId,
                        StringComparison.Ordinal))
                {
                    return name;
                }

                if (selection.PostalCode is not null &&
                    string.Equals(
                        postalCode,
                        selection.PostalCode,
                        StringComparison.Ordinal))
                {
                    postalCodeMatches.Add(name);
                }
            }

            // A postal-code payload commonly contains several rows. Omit
            // ambiguous per-CP rows rather than printing an unrelated
            // settlement; an exact identifier match above remains preferred.
            return postalCodeMatches.Count == 1
                ? postalCodeMatches[0]
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Succeeds only for a JSON object with an array-valued "d" property. Any other root shape, or
    /// a non-array "d", returns false.
    /// </summary>
    private static bool TryGetPageMethodArray(
        JsonElement root,
        out JsonElement values)
    {
        values = default;
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("d", out values) &&
               values.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Strings are returned as they are and numbers as their raw JSON text, so 9 becomes "9". Null,
    /// boolean, object and array values, and rows that are not objects, give null.
    /// </summary>
    private static string? GetJsonString(JsonElement value, string propertyName)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Keeps 1 to 32 trimmed ASCII letters or digits, so "09" stays "09" and does not match "9".
    /// Raw numbers such as "1.0" are rejected because of the dot.
    /// </summary>
    private static string? NormalizeCatalogId(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ||
                trimmed.Length > 32 ||
                !trimmed.All(char.IsAsciiLetterOrDigit)
            ? null
            : trimmed;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or null if there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(static value =>
            !string.IsNullOrWhiteSpace(value));
    }

    private static string? FindOpeningTag(string html, string tagName, string id)
    {
        return FindOpeningTagByAttribute(html, tagName, "id", id);
    }

    /// <summary>
    /// Same backward check as ExtractSpanText, generalized to any tag and attribute. Returns the
    /// opening tag's text from "&lt;tagName" through the first '&gt;' after the marker.
    /// </summary>
    private static string? FindOpeningTagByAttribute(
        string html,
        string tagName,
        string attributeName,
        string attributeValue)
    {
        foreach (var quote in new[] { '"', '\'' })
        {
            var marker = $"{attributeName}={quote}{attributeValue}{quote}";
            var searchIndex = 0;
            while (searchIndex < html.Length)
            {
                var markerIndex = html.IndexOf(
                    marker,
                    searchIndex,
                    StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    break;
                }

                var tagStart = html.LastIndexOf("<" + tagName, markerIndex, StringComparison.OrdinalIgnoreCase);
                var previousTagClose = html.LastIndexOf('>', markerIndex);
                if (tagStart > previousTagClose)
                {
                    var tagEnd = html.IndexOf('>', markerIndex);
                    if (tagEnd >= 0)
                    {
                        return html[tagStart..(tagEnd + 1)];
                    }
                }

                searchIndex = markerIndex + marker.Length;
            }
        }

        return null;
    }

    /// <summary>
    /// Staff gender options use the values "1" and "2". Anything else, including null, gives null.
    /// </summary>
    private static InstitutionalGender? ParseStaffGender(string? value)
    {
        return value?.Trim() switch
        {
            "1" => InstitutionalGender.Male,
            "2" => InstitutionalGender.Female,
            _ => null
        };
    }

    /// <summary>
    /// Student gender letters are compared after trimming and upper-casing, so " f " maps to
    /// Female.
    /// </summary>
    private static InstitutionalGender? ParseStudentGender(string? value)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "M" => InstitutionalGender.Male,
            "F" => InstitutionalGender.Female,
            _ => null
        };
    }

    /// <summary>
    /// Takes the first double-quoted match; the single-quoted form is tried only when no
    /// double-quoted one closes. An empty attribute returns "", and the value is HTML-decoded.
    /// </summary>
    private static string? ExtractAttributeValue(string openingTag, string attributeName)
    {
        foreach (var quote in new[] { '"', '\'' })
        {
            var marker = $"{attributeName}={quote}";
            var valueStart = openingTag.IndexOf(
                marker,
                StringComparison.OrdinalIgnoreCase);
            if (valueStart < 0)
            {
                continue;
            }

            valueStart += marker.Length;
            var valueEnd = openingTag.IndexOf(quote, valueStart);
            if (valueEnd >= 0)
            {
                return WebUtility.HtmlDecode(
                    openingTag[valueStart..valueEnd]);
            }
        }

        return null;
    }

    /// <summary>
    /// Matches only a whole attribute name. For example, "&lt;option selected&gt;" is true, while
    /// in "&lt;option data-selected='x'&gt;" the '-' before the name is not a boundary and the
    /// search continues.
    /// </summary>
    private static bool HasAttribute(string openingTag, string attributeName)
    {
        var searchIndex = 0;
        while (searchIndex < openingTag.Length)
        {
            var attributeStart = openingTag.IndexOf(
                attributeName,
                searchIndex,
                StringComparison.OrdinalIgnoreCase);
            if (attributeStart < 0)
            {
                return false;
            }

            var startsAtBoundary = attributeStart == 0 ||
                                   char.IsWhiteSpace(openingTag[attributeStart - 1]) ||
                                   openingTag[attributeStart - 1] == '<';
            var attributeEnd = attributeStart + attributeName.Length;
            var endsAtBoundary = attributeEnd >= openingTag.Length ||
                                 char.IsWhiteSpace(openingTag[attributeEnd]) ||
                                 openingTag[attributeEnd] is '/' or '=' or '>';
            if (startsAtBoundary && endsAtBoundary)
            {
                return true;
            }

            searchIndex = attributeEnd;
        }

        return false;
    }

    private static string? NormalizeText(string htmlFragment)
    {
        // Every character from a '<' through the next '>' is dropped.
        var withoutTags = new StringBuilder(htmlFragment.Length);
        var insideTag = false;
        foreach (var character in htmlFragment)
        {
            if (character == '<')
            {
                insideTag = true;
            }
            else if (character == '>')
            {
                insideTag = false;
            }
            else if (!insideTag)
            {
                withoutTags.Append(character);
            }
        }

        // Decoding comes after tag stripping, so an encoded "&lt;b&gt;" survives as literal text
        // instead of being removed as a tag. An unmatched '<' drops everything after it.
        var decoded = WebUtility.HtmlDecode(withoutTags.ToString());
        var normalized = new StringBuilder(decoded.Length);
        // Starting as true drops leading whitespace. Each later run of whitespace, including a
        // decoded &nbsp;, collapses to one space.
        var previousWasWhitespace = true;
        foreach (var character in decoded)
        {
            var isWhitespace = char.IsWhiteSpace(character) || character == '\u00A0';
            if (isWhitespace)
            {
                if (!previousWasWhitespace)
                {
                    normalized.Append(' ');
                }
            }
            else
            {
                normalized.Append(character);
            }

            previousWasWhitespace = isWhitespace;
        }

        // Example: "<b>MAIN</b>&nbsp; ST" becomes "MAIN&nbsp; ST" after tag stripping, then "MAIN
        // ST" after decoding and collapsing. A trailing space left by collapsing is trimmed, and
        // an empty result is null.
        var trimmed = normalized.ToString().Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static string? NormalizeEmail(string? value)
    {
        var safe = Limit(value, 256);
        return safe is null ||
               !MailAddress.TryCreate(safe, out var mailAddress) ||
               !string.Equals(mailAddress.Address, safe, StringComparison.OrdinalIgnoreCase)
            ? null
            : mailAddress.Address.ToLowerInvariant();
    }

    /// <summary>
    /// A value over maximumLength becomes null, not shortened; surviving text is cased with
    /// SpanishTextNormalizer.ToTitleCase.
    /// </summary>
    private static string? NormalizeTitle(string? value, int maximumLength)
    {
        var safe = Limit(value, maximumLength);
        return safe is null ? null : SpanishTextNormalizer.ToTitleCase(safe);
    }

    /// <summary>
    /// Same length rule and title casing as NormalizeTitle.
    /// </summary>
    private static string? NormalizeName(string? value, int maximumLength)
    {
        var safe = Limit(value, maximumLength);
        return safe is null ? null : SpanishTextNormalizer.ToTitleCase(safe);
    }

    /// <summary>
    /// Same length rule as the name helpers, but cased with SpanishTextNormalizer.ToSurnameCase.
    /// </summary>
    private static string? NormalizeSurname(string? value, int maximumLength)
    {
        var safe = Limit(value, maximumLength);
        return safe is null ? null : SpanishTextNormalizer.ToSurnameCase(safe);
    }

    /// <summary>
    /// Accepts exactly six ASCII digits after trimming and does not pad, so "12345" gives null.
    /// </summary>
    private static string? NormalizeInstitutionalNumber(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is { Length: 6 } && trimmed.All(char.IsAsciiDigit)
            ? trimmed
            : null;
    }

    private static string? BuildStudentJobTitle(string? value)
    {
        var safe = Limit(value, 256);
        if (safe is null)
        {
            return null;
        }

        // SOLMEVIO sometimes splits one accented word across DOM nodes
        // (Computacio nales). The joined value is for normalization only.
        safe = safe.Replace(
            "COMPUTACIO NALES",
            "COMPUTACIONALES",
            StringComparison.OrdinalIgnoreCase);
        // Casing happens after the repair above. The "Licenciatura en " prefix is removed when the
        // cased text begins with it, ignoring case.
        var degreeName = SpanishTextNormalizer.ToTitleCase(safe);
        if (degreeName.StartsWith(
                "Licenciatura en ",
                StringComparison.OrdinalIgnoreCase))
        {
            degreeName = degreeName["Licenciatura en ".Length..];
        }

        // "Estudiante de " has 14 characters, so a degree name of up to 50 characters fits whole;
        // longer titles are cut at a word boundary.
        return TruncateAtWordBoundary("Estudiante de " + degreeName, 64);
    }

    /// <summary>
    /// Builds up to three CRLF-separated lines (street, neighborhood, then municipality), skipping
    /// blanks and case-insensitive duplicates; city is never itself a line.
    /// </summary>
    private static string? BuildStreetAddress(
        string? street,
        string? neighborhood,
        string? municipality,
        string? city)
    {
        var lines = new List<string>();
        AddDistinct(lines, street);
        AddDistinct(lines, neighborhood);

        // SOLMEVIO fills both municipality and city from the same identifier in
        // the student transcript. Print it once and preserve it in both
        // administrative fields.
        if (!string.Equals(municipality, city, StringComparison.OrdinalIgnoreCase))
        {
            AddDistinct(lines, municipality);
        }

        // With no lines, Join gives an empty string and Limit turns it into null. A total over
        // 1024 characters is also null.
        return Limit(string.Join("\r\n", lines), 1024);
    }

    private static string? BuildAdministrativeStreetLine(
        string? street,
        string? exteriorNumber,
        string? interiorNumber)
    {
        // Example: "Av. Centro", "12" and "3" give "Av. Centro 12, Int. 3". Without a street and
        // an exterior number the result is null, even when an interior number exists.
        var streetAndNumber = JoinNonEmpty(" ", street, exteriorNumber);
        return streetAndNumber is null
            ? null
            : interiorNumber is null
                ? streetAndNumber
                : streetAndNumber + ", Int. " + interiorNumber;
    }

    /// <summary>
    /// House numbers keep up to 32 characters and are title-cased like other text.
    /// </summary>
    private static string? NormalizeAddressUnit(string? value)
    {
        var safe = Limit(value, 32);
        return safe is null ? null : SpanishTextNormalizer.ToTitleCase(safe);
    }

    /// <summary>
    /// Duplicates are detected ignoring case, and the first spelling seen is kept.
    /// </summary>
    private static void AddDistinct(List<string> values, string? candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate) &&
            !values.Contains(candidate, StringComparer.OrdinalIgnoreCase))
        {
            values.Add(candidate);
        }
    }

    /// <summary>
    /// Accepts 4 or 5 trimmed ASCII digits; "1234" becomes "01234", while "123" or "12a45" give
    /// null.
    /// </summary>
    private static string? NormalizePostalCode(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is null || trimmed.Length is < 4 or > 5 ||
                !trimmed.All(char.IsAsciiDigit)
            ? null
            : trimmed.PadLeft(5, '0');
    }

    /// <summary>
    /// Skips null or whitespace entries but does not trim the others, and returns null when nothing
    /// remains.
    /// </summary>
    private static string? JoinNonEmpty(string separator, params string?[] values)
    {
        var joined = string.Join(
            separator,
            values.Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    private static string? TruncateAtWordBoundary(string value, int maximumLength)
    {
        if (value.Length <= maximumLength)
        {
            return value;
        }

        // Searches backward from index maximumLength - 1 over the whole prefix for a space. For
        // example, a 70-character title whose last space before index 64 is at 58 keeps the first
        // 58 characters. With no space, or one only at index 0, it cuts hard at maximumLength.
        var lastSpace = value.LastIndexOf(' ', maximumLength - 1, maximumLength);
        return (lastSpace > 0 ? value[..lastSpace] : value[..maximumLength])
            .TrimEnd();
    }

    /// <summary>
    /// Same length rule as the other helpers, cased with SpanishTextNormalizer.ToSentenceCase.
    /// </summary>
    private static string? NormalizeSentence(string? value, int maximumLength)
    {
        var safe = Limit(value, maximumLength);
        return safe is null ? null : SpanishTextNormalizer.ToSentenceCase(safe);
    }

    private static string? Limit(string? value, int maximumLength)
    {
        // NormalizeText has already handled valid Unicode. Replacement
        // characters after that point indicate malformed response bytes.
        var trimmed = value?.Trim();
        // Whitespace-only input becomes null, and an over-length value is discarded whole: a
        // 65-character name with a limit of 64 gives null, not 64 characters.
        return string.IsNullOrEmpty(trimmed) ||
               trimmed.Length > maximumLength ||
               trimmed.Contains('\uFFFD')
            ? null
            : trimmed;
    }
}
