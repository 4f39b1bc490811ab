// Stand-in for the COM interop assembly of Internet Explorer's WebBrowser control
// (Interop.SHDocVw.dll): the interface type and its NavigateError event, so that
// WebBrowserHelper compiles. There is no COM on this machine, so nothing implements it.
namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel);

    public interface WebBrowser
    {
        event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;
    }
}
