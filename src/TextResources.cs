/// <summary>
/// Stands for texts the program keeps hidden from a reader. Nothing is decoded: each id gives a
/// neutral placeholder made from the id alone, the same for every caller.
/// </summary>
internal static class TextResources
{
    public static string GetString(int id) => "r" + id;

    public static string vty(int id) => GetString(id);
}
