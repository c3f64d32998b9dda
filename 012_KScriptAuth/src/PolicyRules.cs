using KScript.Runtime;

namespace KScript.Auth;

/// <summary>
/// The policy vocabulary, and the words a user or a guest is told when a policy refuses or is missing.
/// </summary>
public static class PolicyRules
{
    /// <summary>
    /// The full path makes two spellings of the same folder one entry in the set of loaded folders,
    /// which compares ordinally.
    /// </summary>
    public static string FolderOf(KScript.Projects.ProjectConfig project) =>
        Path.GetFullPath(Path.Combine(project.Directory, project.PathFor(Folder)));

    /// <summary>
    /// The file name it suggests is the model's name in snake case, passed through Conventions.
    /// </summary>
    public static string NoPolicy(string model) =>
        $"{model} has no policy. Write one in {Folder}/{Conventions.ToSnakeCase(model)}.kscript: policy for {model} {{ }}.";

    /// <summary>
    /// before is left out of the list, because it cannot be asked for by name.
    /// </summary>
    public static string NoAbility(string model, string ability, IEnumerable<string> has) =>
        $"The {model} policy has no '{ability}'. It has: {string.Join(", ", has.Where(a => a != Before))}.";

    /// <summary>
    /// record is true when a record was asked about ("this Post") and false for a model, as with
    /// create ("a Post").
    /// </summary>
    public static string Denied(string model, string ability, bool record) =>
        record ? $"You are not allowed to {ability} this {model}." : $"You are not allowed to {ability} a {model}.";

    /// <summary>What should be said when an ability is handed more than its user and its record.</summary>
    public static string? TooManyParameters(string model, string ability, int count)
    {
        // before takes at most the user and the others at most user and record. Fewer is allowed,
        // because Run passes only as many as are declared. For example, update with 3 parameters
        // gets the message.
        var limit = ability == Before ? 1 : 2;
        return count <= limit
            ? null
            : ability == Before
                ? $"before takes the user only: fn before(user: User)."
                : $"An ability takes the user, then the {model}: fn {ability}(user: User, {Conventions.ToSnakeCase(model)}: {model}).";
    }

    public static string NoModel(string name)
        => $"Unknown type '{name}' for the policy. Import the file that declares the model.";

    public const string Before = "before";
    public const string Folder = "policies";

    public const string SignIn = "Sign in first.";

    /// <summary>The four standard ability names.</summary>
    public static readonly IReadOnlyList<string> Standard = ["create", "read", "update", "delete"];

    /// <summary>A model with a policy, and a caller that takes it without asking of any ability.</summary>
    public static string Unchecked(string model) =>
        model + " has a policy, and this takes a " + model + " without asking it. Write @inject(can: read) to ask, or check with @can() where it is used.";
}
