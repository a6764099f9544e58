/*
 * Exercises the profile parser against small hand-built pages. The helpers emit spans, text inputs
 * and selects carrying the control ids the parsers look up. Each test compares whole
 * InstitutionalProfile records or single fields. The header and student parsers are checked
 * against an expected number, and the location parser is checked both alone and with a selection
 * plus JSON catalogues. Overlay and HasValues are covered as the merge step the example program
 * depends on.
 */
using SOLMEVIO.AuthBroker.Core.Profiles;

namespace SOLMEVIO.AuthBroker.Core.Tests;

public class SolmevioProfileParserTests
{
    /// <summary>
    /// Id prefixes for header, form and transcript controls; every helper call below joins one of
    /// them with a field suffix to form the element id.
    /// </summary>
    private const string Header = "ctl00_contenedor_decEncabezado_";
    private const string Form = "ctl00_contenedor_";
    private const string Transcript = "ctl00_contenedor_HistorialAlumno1_";

    /// <summary>
    /// The helpers insert the text or value unescaped, so test text must already be valid markup or
    /// deliberately entity-encoded, as in the email case.
    /// </summary>
    private static string Span(string id, string text) => $"<span id=\"{id}\">{text}</span>";

    private static string Input(string id, string value) => $"<input type=\"text\" id=\"{id}\" value=\"{value}\" />";

    private static string Select(string id, string options) => $"<select id=\"{id}\">{options}</select>";

    /// <summary>
    /// The identity span holds "number - name". The email defaults to an upper-case address so the
    /// tests can see it lower-cased.
    /// </summary>
    private static string HeaderPage(string identity, string email = "ANA.RUIZ@SOLMEVIO.MX") =>
        Span(Header + "lblNombre", identity) + Span(Header + "lblCorreo", email) +
        Span(Header + "lblIndicadorValue", "BASE") + Span(Header + "lblPuesto", "SECRETARIA") +
        Span(Header + "lblDependencia", "RECTORÍA");

    /// <summary>
    /// State marks its first option with a bare selected while locality uses selected="selected",
    /// so both forms must be read. The page alone therefore gives Nayarit and Guadalajara.
    /// </summary>
    private static string LocationPage(string street, string exterior, string interior, string postalCode) =>
        Input(Form + "txtCalle", street) + Input(Form + "txtNoExt", exterior) +
        Input(Form + "txtNoInt", interior) + Input(Form + "txtCP", postalCode) +
        Select(Form + "ddlEstado", "<option value=\"18\" selected>NAYARIT</option><option value=\"14\">JALISCO</option>") +
        Select(Form + "ddlLocalidad", "<option value=\"39\" selected=\"selected\">GUADALAJARA</option>") +
        Select(Form + "ddlColonia", "<option value=\"7\" selected>CENTRO</option>");

    /// <summary>
    /// The city span is empty and the municipality holds the only place name. The student test
    /// expects that name as City and as the last street line. Sex "f" is lower case and still maps
    /// to Female.
    /// </summary>
    private static string StudentPage(string number, string givenName, string paternal, string maternal, string career) =>
        Span(Transcript + "lblClaveAlumnoHP", number) + Span(Transcript + "lblNombreAlumnoHP", givenName) +
        Span(Transcript + "lblApPatAlumnoHP", paternal) + Span(Transcript + "lblApMatAlumnoHP", maternal) +
        Span(Transcript + "lblCorreoAlumnoHP", "juan@solmevio.mx") + Span(Transcript + "Header1_lblCarrera", career) +
        Span(Transcript + "lblDomicilioAlumnoHP", "CALLE 1 #20") + Span(Transcript + "lblColoniaAlumnoHP", "CENTRO") +
        Span(Transcript + "lblCiudadAlumnoHP", "") + Span(Transcript + "lblDeloMunAlumnoHP", "ZAPOPAN") +
        Span(Transcript + "lblEstadoAlumnoHP", "JALISCO") + Span(Transcript + "lblCPAlumnoHP", "45100") +
        Span(Transcript + "lblSexoAlumnoHP", "f");

    [Fact]
    public void ParsesTheStaffHeaderOfBothPayrolls()
    {
        var html = HeaderPage("123456 - ANA RUIZ");

        // Both payroll parsers read the same header and must give an equal record. The number
        // comes from before " - ", the name and department are title-cased, the email is
        // lower-cased, and type and title are sentence-cased.
        var expected = new InstitutionalProfile(
            EmployeeNumber: "123456", DisplayName: "Ana Ruiz", Email: "ana.ruiz@solmevio.mx",
            EmployeeType: "Base", JobTitle: "Secretaria", Department: "Rectoría");
        Assert.Equal(expected, SolmevioProfileParser.ParseAdministrative(html, "123456"));
        Assert.Equal(expected, SolmevioProfileParser.ParseProfessorPayroll(html, "123456"));
    }

    [Fact]
    public void ParsesTheMenuName()
    {
        // Surrounding spaces are trimmed, and &nbsp; ends up as an ordinary space between the
        // words. Only DisplayName is set.
        var profile = SolmevioProfileParser.ParseMenu("<div>" + Span("ctl00_lblNombreUsuario", " JUAN&nbsp;PÉREZ ") + "</div>");

        Assert.Equal(new InstitutionalProfile(DisplayName: "Juan Pérez"), profile);
    }

    [Fact]
    public void ParsesPersonalData()
    {
        // The M option carries the selected mark, so Male is expected. The surname joins both
        // family names, and the display name is the given name plus the surname.
        var html = Input(Form + "txtNombre", "JUAN") + Input(Form + "txtApaterno", "PÉREZ") +
                   Input(Form + "txtAmaterno", "LÓPEZ") +
                   Select(Form + "ddlsexo", "<option value=\"2\">F</option><option value=\"1\" selected>M</option>");

        Assert.Equal(
            new InstitutionalProfile(DisplayName: "Juan Pérez López", GivenName: "Juan", Surname: "Pérez López",
                Gender: InstitutionalGender.Male),
            SolmevioProfileParser.ParseAdministrativePersonal(html));
    }

    [Fact]
    public void ParsesTheLocationFromThePageAlone()
    {
        // With no selection, state and city come from the selected option text. The colony goes on
        // a second line after CRLF, and the empty interior number adds nothing.
        var profile = SolmevioProfileParser.ParseAdministrativeLocation(LocationPage("AV. JUÁREZ", "120", "", "44100"));

        Assert.Equal(
            new InstitutionalProfile(StreetAddress: "Av. Juárez 120\r\nCentro", City: "Guadalajara", State: "Nayarit",
                PostalCode: "44100"),
            profile);
    }

    [Fact]
    public void PrefersTheSelectionThenTheCataloguesOverThePage()
    {
        // The selection outranks the page. MunicipalityId 39 matches the localities row that gives
        // Zapopan, and NeighborhoodId 7 matches the p_IdCP 7 row that gives the colony. Its postal
        // code 44600 replaces the page's 44100. The expected Jalisco agrees with StateId 14, not
        // with the page's selected Nayarit.
        var selection = new SolmevioAdministrativeLocationSelection(
            StateId: "14", MunicipalityId: "39", NeighborhoodId: "7", PostalCode: "44600");
        const string localities = """{"d":[{"Id_Municipio":39,"ID_Estado":14,"Nombre":"ZAPOPAN"}]}""";
        const string neighborhoods = """{"d":[{"p_IdCP":7,"p_Cp":"44600","p_Nombre":"LADRÓN DE GUEVARA"}]}""";

        var profile = SolmevioProfileParser.ParseAdministrativeLocation(
            LocationPage("AV. JUÁREZ", "120", "", "44100"), selection, localities, neighborhoods);

        Assert.Equal(
            new InstitutionalProfile(StreetAddress: "Av. Juárez 120\r\nLadrón de Guevara", City: "Zapopan",
                State: "Jalisco", PostalCode: "44600"),
            profile);
    }

    [Fact]
    public void PicksTheFirstCatalogueRowForThePostalCode()
    {
        // Rows are matched on p_Cp. The row with p_IdCP 7 is the first for 44160 and wins over
        // p_IdCP 8. The expected colony is its p_Nombre, not the empty p_NombreColonia.
        const string json = """
            {"d":[
              {"p_IdEstado":14,"p_IdMunicipio":39,"p_IdCP":1,"p_NombreEstado":"Jalisco","p_Cp":"44100","p_Nombre":"Centro"},
              {"p_IdEstado":14,"p_IdMunicipio":39,"p_IdCP":7,"p_NombreEstado":"Jalisco","p_NombreMunicipio":"Guadalajara",
               "p_NombreColonia":"","p_Nombre":"Americana","p_Cp":"44160"},
              {"p_IdEstado":14,"p_IdMunicipio":39,"p_IdCP":8,"p_Nombre":"Lafayette","p_Cp":"44160"}]}
            """;

        Assert.Equal(
            new SolmevioAdministrativeLocationSelection("14", "39", "7", "Jalisco", "Guadalajara", "Americana", "44160"),
            SolmevioProfileParser.ParseAdministrativeLocationSelection(json, "44160"));
        // A "d" that is not an array, or text that is not JSON, gives null instead of throwing.
        Assert.Null(SolmevioProfileParser.ParseAdministrativeLocationSelection("""{"d":{}}""", "44160"));
        Assert.Null(SolmevioProfileParser.ParseAdministrativeLocationSelection("{not json", "44160"));
    }

    [Fact]
    public void ParsesTheStudentTranscript()
    {
        var profile = SolmevioProfileParser.ParseStudent(
            StudentPage("654321", "JUAN", "PÉREZ", "", "INGENIERÍA CIVIL"), "654321");

        // EmployeeType is fixed to Alumno, and the title is "Estudiante de" plus the title-cased
        // career. Department stays null. The address joins street, colony and municipality with
        // CRLF. The empty maternal name leaves the surname as one word.
        Assert.Equal(
            new InstitutionalProfile("654321", "Juan Pérez", "Juan", "Pérez", "juan@solmevio.mx", "Alumno",
                "Estudiante de Ingeniería Civil", null, "Calle 1 #20\r\nCentro\r\nZapopan", "Zapopan", "Jalisco",
                "45100", InstitutionalGender.Female),
            profile);
    }

    [Fact]
    public void OverlaysOneProfileOnAnotherAndTellsWhetherAnythingWasFound()
    {
        // The number survives because the overlay leaves it null. The name is replaced and Gender
        // is added.
        var merged = new InstitutionalProfile(EmployeeNumber: "123456", DisplayName: "Ana")
            .Overlay(new InstitutionalProfile(DisplayName: "Ana Ruiz", Gender: InstitutionalGender.Female));

        Assert.Equal(
            new InstitutionalProfile(EmployeeNumber: "123456", DisplayName: "Ana Ruiz", Gender: InstitutionalGender.Female),
            merged);
        // HasValues is true once any field is set and false for a default record; the selection
        // type behaves the same way.
        Assert.True(merged.HasValues);
        Assert.False(new InstitutionalProfile().HasValues);
        Assert.True(new SolmevioAdministrativeLocationSelection(PostalCode: "44600").HasValues);
        Assert.False(new SolmevioAdministrativeLocationSelection().HasValues);
    }

    [Fact]
    public void CasesNamesTitlesAndSentences()
    {
        var student = SolmevioProfileParser.ParseStudent(
            StudentPage("654321", "MARÍA-JOSÉ", "DE LA FUENTE", "GARCÍA", "LICENCIATURA EN CIENCIAS COMPUTACIO NALES"),
            "654321")!;
        // The hyphen ends a word, so both halves of the given name get a capital. Surname case
        // keeps the leading "de la" lower.
        Assert.Equal("María-José", student.GivenName);
        Assert.Equal("de la Fuente García", student.Surname);
        Assert.Equal("María-José de la Fuente García", student.DisplayName);
        // The "Licenciatura en" prefix is dropped, and the split "COMPUTACIO NALES" comes back as
        // the single word "Computacionales".
        Assert.Equal("Estudiante de Ciencias Computacionales", student.JobTitle);

        var header = SolmevioProfileParser.ParseAdministrative(
            Span(Header + "lblNombre", "123456 - DE LA ROSA ORTEGA Y GASSET") +
            Span(Header + "lblIndicadorValue", "EMPLEADO DE CONFIANZA") +
            Span(Header + "lblDependencia", "FACULTAD DE INGENIERÍA Y ARQUITECTURA"),
            "123456")!;
        // The header name uses title case, so the leading "De" is capitalized while the inner "la"
        // and "y" stay lower. The type uses sentence case.
        Assert.Equal("De la Rosa Ortega y Gasset", header.DisplayName);
        Assert.Equal("Empleado de confianza", header.EmployeeType);
        Assert.Equal("Facultad de Ingeniería y Arquitectura", header.Department);

        var location = SolmevioProfileParser.ParseAdministrativeLocation(Input(Form + "txtNoExt", "120-A"))!;
        // An exterior number alone forms the whole street line, with the hyphen and the upper-case
        // letter kept.
        Assert.Equal("120-A", location.StreetAddress);
    }

    [Fact]
    public void ReadsAHeaderOnlyForTheExpectedNumber()
    {
        // A number that differs gives null. So does a five-digit 12345 even when it equals the
        // expected number, so an equal match alone is not enough.
        Assert.Null(SolmevioProfileParser.ParseAdministrative(HeaderPage("123456 - ANA RUIZ"), "654321"));
        Assert.Null(SolmevioProfileParser.ParseAdministrative(HeaderPage("12345 - ANA RUIZ"), "12345"));
        Assert.Null(SolmevioProfileParser.ParseStudent(StudentPage("654321", "JUAN", "", "", ""), "123456"));
        // A null page throws ArgumentNullException, while a blank or empty expected number throws
        // ArgumentException.
        Assert.Throws<ArgumentNullException>(() => SolmevioProfileParser.ParseProfessorPayroll(null!, "123456"));
        Assert.Throws<ArgumentException>(() => SolmevioProfileParser.ParseAdministrative(HeaderPage("123456 - ANA"), " "));
        Assert.Throws<ArgumentException>(() => SolmevioProfileParser.ParseStudent("", ""));
    }

    [Fact]
    public void PadsFourDigitPostalCodesAndDropsOthers()
    {
        // The value is trimmed first, so the four digits of 1234 gain a leading zero to become
        // 01234. A six-digit code is dropped, and with nothing else on the page the result is
        // null.
        Assert.Equal("01234", SolmevioProfileParser.ParseAdministrativeLocation(Input(Form + "txtCP", " 1234 "))?.PostalCode);
        Assert.Null(SolmevioProfileParser.ParseAdministrativeLocation(Input(Form + "txtCP", "123456")));
    }

    [Fact]
    public void KeepsOnlyABareEmailAddress()
    {
        var profile = SolmevioProfileParser.ParseAdministrative(
            HeaderPage("123456 - ANA RUIZ", "Ana Ruiz &lt;ana.ruiz@solmevio.mx&gt;"), "123456");

        // A name-plus-brackets address is not kept as the email, while the rest of the header
        // still parses.
        Assert.Null(profile!.Email);
    }

    [Fact]
    public void BuildsTheStreetLineWithTheInteriorNumber()
    {
        var withStreet = SolmevioProfileParser.ParseAdministrativeLocation(
            Input(Form + "txtCalle", "CALLE 5") + Input(Form + "txtNoExt", "120") + Input(Form + "txtNoInt", "B"));
        var interiorOnly = SolmevioProfileParser.ParseAdministrativeLocation(Input(Form + "txtNoInt", "B"));

        // The street and exterior number are joined by a space, and ", Int. B" follows. An
        // interior number alone gives no street line and hence a null profile.
        Assert.Equal("Calle 5 120, Int. B", withStreet?.StreetAddress);
        Assert.Null(interiorOnly);
    }

    [Fact]
    public void SelectsTheMarkedTheSelectValueOrTheOnlyRealOption()
    {
        // The state select has no marked option but its value attribute is 14, which picks
        // JALISCO. The locality has one real option after a value-0 placeholder, so Zapopan wins.
        // The colony has two unmarked options, so neither is chosen and no street line appears.
        var html =
            "<select id=\"ctl00_contenedor_ddlEstado\" value=\"14\"><option value=\"18\">NAYARIT</option>" +
            "<option value=\"14\">JALISCO</option></select>" +
            Select(Form + "ddlLocalidad", "<option value=\"0\">Seleccione un municipio</option><option value=\"39\">ZAPOPAN</option>") +
            Select(Form + "ddlColonia", "<option>Seleccione</option><option>CENTRO</option><option>AMERICANA</option>");

        var profile = SolmevioProfileParser.ParseAdministrativeLocation(html);

        Assert.Equal(new InstitutionalProfile(City: "Zapopan", State: "Jalisco"), profile);
        // A selected placeholder with value 0 counts as no choice, and the other options are not
        // used in its place, so the result is null.
        Assert.Null(SolmevioProfileParser.ParseAdministrativeLocation(Select(Form + "ddlEstado",
            "<option value=\"0\" selected>Seleccione un estado</option><option value=\"14\">JALISCO</option>" +
            "<option value=\"18\">NAYARIT</option>")));
    }
}
