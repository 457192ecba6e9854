/*
 * Ends one account session on the server, drops it from the cached profile if one is loaded, and
 * redraws the account page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ValvoLor
{
    // Сессии аккаунта — завершение отдельной сессии.
    public partial class MainWindow
    {
        async Task EndSessionAsync(int id)
        {
            await AccountApi.EndSessionAsync(id);
            _profile?.Sessions.RemoveAll(x => x.Id == id);
            RenderAccountPage();
        }
    }
}
