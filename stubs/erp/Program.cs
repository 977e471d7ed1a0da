// Stand-in for the ERP server program that the updater updates: the real program is the host of
// the updater and can't be had here. Its one purpose is its version resource (ProductName and
// ProductVersion), which the updater reads. It does nothing when run.
internal static class Program
{
    private static void Main()
    {
    }
}
