/*
 * Keeps a registry of open call windows keyed by session id and opens those windows for outgoing
 * calls and accepted invites. Outgoing calls first request a relay ticket from the API and open a
 * caller-side window only if one comes back. Incoming invites build the ticket from the invite's
 * own fields and open a callee-side window, unless that session is already open. Each window is
 * registered when created and removed when it closes, so IsSessionOpen and CloseSession see only
 * windows that have not yet closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalriTro
{
    /// <summary>Orchestrează apelurile prin sistemul nostru.</summary>
    public static class OwnCallHelper
    {
        /// <summary>
        /// Session id to window; every read and write locks on this dictionary instance.
        /// </summary>
        private static readonly Dictionary<string, OwnCallForm> _open = new();

        /// <summary>True dacă fereastra apelului <paramref name="sessionId"/> e deschisă.</summary>
        public static bool IsSessionOpen(string sessionId)
        {
            lock (_open) return _open.ContainsKey(sessionId);
        }

        /// <summary>
        /// Stores the form under its SessionId, overwriting any entry with the same id, and hooks
        /// FormClosed so the entry is dropped once the window closes.
        /// </summary>
        private static void Track(OwnCallForm form)
        {
            lock (_open) _open[form.SessionId] = form;
            form.FormClosed += (_, _) =>
            {
                lock (_open) _open.Remove(form.SessionId);
            };
        }

        /// <summary>Închide fereastra apelului <paramref name="sessionId"/> (pe firul UI).</summary>
        public static void CloseSession(string sessionId, string? note = null)
        {
            OwnCallForm? form;
            // Only the lookup is under the lock; the IsDisposed check skips a window that has
            // already been torn down.
            lock (_open) _open.TryGetValue(sessionId, out form);
            if (form == null || form.IsDisposed) return;
            try
            {
                // Invoke runs on the form's thread and waits, so the note is shown over the window
                // before it closes; any exception from the invoke is swallowed.
                form.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(note))
                        MessageBox.Show(form, note, "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    form.Close();
                });
            }
            catch { }
        }

        /// <summary>
        /// A failed ticket request shows the server error text, or a fixed text when it is empty,
        /// and opens no window.
        /// </summary>
        public static async Task StartOwnCallAsync(Form owner, ApiClient api, UserProfile buddy, bool isVideo)
        {
            string calleeUserId = buddy.UniqueId;
            var (ok, ticket, err) = await api.RequestRelayTicketAsync(calleeUserId);
            if (!ok || ticket == null)
            {
                MessageBox.Show(owner,
                    "Sistemul nostru de apeluri nu e disponibil:\n" + (string.IsNullOrEmpty(err) ? "relay neconfigurat." : err) +
                    "\n\nPe VPS: RELAY_HOST + RELAY_SECRET in .env.production și relay pornit.",
                    "Hey! Bubu — sistemul nostru", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var form = new OwnCallForm(api, buddy, isVideo, ticket, isCaller: true);
            Track(form);
            form.Show(owner);
        }

        public static void AcceptInvite(Form owner, ApiClient api, List<UserProfile> profiles, OwnCallInviteEvent inv)
        {
            if (string.IsNullOrEmpty(inv.Ticket) || string.IsNullOrEmpty(inv.SessionId)) return;
            // Drops a duplicate invite for a session whose window is already registered.
            lock (_open) { if (_open.ContainsKey(inv.SessionId)) return; }

            // Matches the sender by Id or UniqueId, ignoring case; if neither matches, a minimal
            // profile is built, e.g. "user-42" gives UniqueId "42".
            var buddy = profiles.FirstOrDefault(p =>
                p.Id.Equals(inv.FromUserId, StringComparison.OrdinalIgnoreCase) ||
                p.UniqueId.Equals(inv.FromUserId, StringComparison.OrdinalIgnoreCase));
            if (buddy == null)
            {
                buddy = new UserProfile
                {
                    Id = inv.FromUserId,
                    UniqueId = inv.FromUserId.Replace("user-", ""),
                    DisplayName = inv.CallerName,
                    PresenceStatus = "online",
                };
            }

            // The ticket is taken from the invite rather than requested from the API.
            var ticket = new ApiClient.RelayTicket
            {
                SessionId = inv.SessionId,
                Ticket = inv.Ticket,
                RelayHost = inv.RelayHost,
                RelayPort = inv.RelayPort,
            };

            var form = new OwnCallForm(api, buddy, inv.IsVideo, ticket, isCaller: false);
            Track(form);
            form.Show(owner);
        }
    }
}
