// Stand-in for System.Management.WqlEventQuery (WMI): only keeps the query text.
namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; }
    }
}
