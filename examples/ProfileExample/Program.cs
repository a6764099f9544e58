// Reads saved portal pages, parses each with the parser for its kind and prints the merged profile.
using SOLMEVIO.AuthBroker.Core.Profiles;

// Needs the number and at least one KIND=FILE pair; with fewer arguments it prints usage and exits
// with code 2.
if (args.Length < 2)
    return Usage();

var number = args[0];
var profile = new InstitutionalProfile();
foreach (var pair in args[1..])
{
    var separator = pair.IndexOf('=');
    // The text before the first '=' picks the parser. A pair with no '=' or an unknown kind leaves
    // parse null and stops the run. Only administrative, professor and student are given the
    // number.
    Func<string, InstitutionalProfile?>? parse = separator < 0 ? null : pair[..separator] switch
    {
        "administrative" => html => SolmevioProfileParser.ParseAdministrative(html, number),
        "professor" => html => SolmevioProfileParser.ParseProfessorPayroll(html, number),
        "menu" => SolmevioProfileParser.ParseMenu,
        "personal" => SolmevioProfileParser.ParseAdministrativePersonal,
        "location" => html => SolmevioProfileParser.ParseAdministrativeLocation(html),
        "student" => html => SolmevioProfileParser.ParseStudent(html, number),
        _ => null
    };
    if (parse is null)
        return Usage();

    // Everything after the first '=' is the path, so a path may itself contain '='. Raw bytes go
    // to the decoder, and only the decoded text reaches the parser.
    var values = parse(SolmevioHtmlDecoder.Decode(File.ReadAllBytes(pair[(separator + 1)..])));
    if (values is null)
        Console.WriteLine($"{pair}: nothing read, the profile is left as it was");

    // Each file is overlaid on the result so far. As the overlay test shows, a field set by a
    // later file replaces the earlier value, and fields it leaves unset are kept.
    profile = profile.Overlay(values);
}

Console.WriteLine(profile);
return 0;

static int Usage()
{
    Console.Error.WriteLine("usage: dotnet run --project examples/ProfileExample -- NUMBER KIND=FILE [KIND=FILE...]\n" +
                            "KIND: administrative, professor, menu, personal, location, student");
    return 2;
}
