/// <summary>
/// Stands for numbers the program keeps hidden from a reader. Nothing is decoded: each id gives
/// the id itself.
/// </summary>
internal static class StateValues
{
    public static int GetValue(int id) => id;
}
