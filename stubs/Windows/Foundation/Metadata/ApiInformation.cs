// Stand-in for WinRT's Windows.Foundation.Metadata.ApiInformation: answers from the WinRT stand-ins' own types.
namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        public static bool IsMethodPresent(string typeName, string methodName)
        {
            return typeof(ApiInformation).Assembly.GetType(typeName)?.GetMethod(methodName) != null;
        }
    }
}
