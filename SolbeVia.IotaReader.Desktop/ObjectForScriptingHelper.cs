using System.Runtime.InteropServices;
using System.Windows.Controls;
using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// Called by the hidden page of ReaderContentTemplate2 once it has laid out a chapter: the
    /// chapter's page count goes into PagesList, which the slider adds up.
    /// </summary>
    [ComVisible(true)]
    public class ObjectForScriptingHelper
    {
        private readonly WebBrowser _browser;

        public ObjectForScriptingHelper(WebBrowser browser)
        {
            _browser = browser;
        }

        public void InvokePagesCount(int chapterId, int count)
        {
            if (!PagesList.ItemExists(chapterId))
            {
                PagesList.Record(new Pages { Id = chapterId, Count = count });
            }
        }
    }
}
