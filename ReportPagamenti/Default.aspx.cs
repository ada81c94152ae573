/*
 * Web Forms page class whose Load event handler does nothing when the page loads.
 */
using System;

namespace ReportPagamenti
{
    public class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
