/*
 * Keeps every contact received from the protocol server, plus a filtered and sorted view of them
 * in a bound list. Contacts arrive on the protocol thread through Contact, are recorded once in
 * all, and are marshalled to the UI thread, where OfferContact inserts them into the view if they
 * match the current prefix. view_backend is a SortedList keyed by ViewKey that mirrors the view's
 * order, and its index plus viewOffset gives the contact's row in view. SetPrefix chooses the
 * least expensive way to refilter, and ClearView empties the view until the next SetPrefix.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;

namespace WindowsSms {
    delegate void OfferContactDelegate(Contact c);

    class ContactList : ContactsCallback {

        /// <summary>
        /// Sorted shadow of the contacts shown: index i here corresponds to row i + viewOffset in
        /// view. Keys must be unique, because SortedList.Add throws on a duplicate key.
        /// </summary>
        private SortedList<String, Contact> view_backend;
        private IList view;
        private List<Contact> all;
        /// <summary>
        /// Number of rows in view before the first contact; with offset 1, backend index 0 is view
        /// row 1.
        /// </summary>
        private int viewOffset;
        private string pfx;
        /// <summary>
        /// Set by ClearView. While it is true, MatchesPrefix rejects every contact, and the next
        /// SetPrefix rebuilds the view regardless of the prefix.
        /// </summary>
        private bool clearpfx;
        private ProtocolServer proto;
        private OfferContactDelegate offerContact;
        private Control syncList;


        public ContactList(ProtocolServer proto, Control syncList, IList view) {

            view_backend = new SortedList<string, Contact>();
            this.view = view;
            all = new List<Contact>();
            viewOffset = 0;
            pfx = "";
            clearpfx = false;
            offerContact = new OfferContactDelegate(this.OfferContact);
            this.syncList = syncList;
            this.proto = proto;

        }

        public void Contact(Contact c)      //Added from proto thread
        {
            lock (all)
            {
                // Duplicates are dropped by List.Contains, which uses Contact's equality.
                if (all.Contains(c)) { return; }

                all.Add(c);
                // BeginInvoke queues OfferContact on the thread that owns syncList, so the view is
                // changed only there; the call is queued while the lock on all is held.
                this.syncList.BeginInvoke(this.offerContact, c);
            }
        }


        /// <summary>
        /// Filters all rather than the view, so the result ignores the current prefix and any
        /// ClearView.
        /// </summary>
        public List<Contact> GetMatches(string pfx)
        {
            string pfx_upper = pfx.ToUpper();
            lock (all)
            {
                List<Contact> matches = new List<Contact>();
                foreach (Contact this_contact in all)
                {
                    if (MatchesInternal(this_contact, pfx_upper))
                    {
                        matches.Add(this_contact);
                    }
                }
                return matches;
            }
        }

        public void End(bool completed)
        {

            // An incomplete fetch triggers a new full request, with this list as the callback.
            if (!completed)
            {
                FetchAll();
            }
        }

        private void OfferContact(Contact this_contact)
        {

            lock (view_backend)
            {

                // The ContainsValue check keeps a contact that is already shown from being
                // inserted twice.
                if (!MatchesPrefix(this_contact) || view_backend.ContainsValue(this_contact)) { return; }

                view_backend.Add(ViewKey(this_contact), this_contact);
                // The position after insertion decides the row: with keys ADAMS and CLARK present,
                // BAKER gets index 1 and goes to view row 1 + viewOffset.
                int i = view_backend.IndexOfValue(this_contact);
                view.Insert(i + viewOffset, this_contact);

            }


        }

        public void ClearView()     //Clears lists from main thread
        {
            lock (view_backend)
            {
                clearpfx = true;
                view_backend.Clear();
                view.Clear();
            }
        }

        public void SetPrefix(string prefix_mix)
        {
            lock (view_backend)
            {
                string prefix = prefix_mix.ToUpper();
                // Example: with pfx "JO", the new prefix "JOH" extends it, so non-matching rows
                // are only removed; "" re-adds everything; "J" or "X" trigger a full UpdatePrefix
                // pass.
                if (clearpfx || prefix != pfx)
                {
                    if (!clearpfx && prefix.StartsWith(pfx))
                    {
                        RestrictView(prefix);
                    }
                    else if (prefix == "")
                    {
                        SetViewAll(prefix);
                    }
                    else
                    {
                        UpdatePrefix(prefix);
                    }
                }
                // Reset after refiltering, so MatchesPrefix accepts contacts again.
                clearpfx = false;
            }
        }

        private void UpdatePrefix(string prefix)
        {



            pfx = prefix;
            lock (all)
            {
                // Walks every contact, adding new matches and removing rows that no longer match,
                // which keeps both lists aligned by index.
                foreach (Contact c in all)
                {
                    if (MatchesInternal(c, pfx))
                    {
                        if (!view_backend.ContainsValue(c))
                        {
                            view_backend.Add(ViewKey(c), c);
                            int i = view_backend.IndexOfValue(c);
                            view.Insert(i + viewOffset, c);
                        }
                    }
                    else if (view_backend.ContainsValue(c))
                    {
                        int i = view_backend.IndexOfValue(c);
                        // Backend and view rows are removed at the same index, so the offset
                        // mapping still holds.
                        view_backend.RemoveAt(i);
                        view.RemoveAt(i + viewOffset);
                    }
                }
            }
        }

        private void SetViewAll(string prefix)
        {
            pfx = prefix;
            lock (all)
            {
                foreach (Contact c in all)
                {
                    if (!view_backend.ContainsValue(c))
                    {
                        view_backend.Add(ViewKey(c), c);
                        int i = view_backend.IndexOfKey(ViewKey(c));
                        view.Insert(i + viewOffset, c);
                    }
                }
            }
        }

        private void RestrictView(string prefix)
        {
            pfx = prefix;
            // Iterates backwards so that removals don't shift indices still to be visited. Only
            // rows already shown are checked, because a longer prefix can only remove matches.
            for (int i = view_backend.Count - 1; i >= 0; i--)
            {
                if (!MatchesPrefix(view_backend.Values[i]))
                {
                    view_backend.RemoveAt(i);
                    view.RemoveAt(i + viewOffset);
                }
            }
        }

        /// <summary>
        /// Callers lock on this object to read or change the view consistently with these updates.
        /// </summary>
        public object GetViewLock() { return this.view_backend; }
        public void SetViewOffset(int off) { this.viewOffset = off; }
        public void FetchAll() { this.proto.RequestContacts(this); }

        private bool MatchesPrefix(Contact test, string pf)
        {
            if (clearpfx) { return false; }
            return MatchesInternal(test, pf);
        }
        /// <summary>
        /// pf must be uppercase. Matches a display name at its start or after a space, a listing
        /// name at its start, or the telephone number; for example, "SM" matches the display name
        /// "Jane Smith".
        /// </summary>
        private bool MatchesInternal(Contact test, string pf) { return ((test.DisplayName.ToUpper().StartsWith(pf) || test.DisplayName.ToUpper().Contains(" " + pf))                   //match in first name or second
                                                                       || TelephoneMatch(test.Telephone, pf)                         //match in telephone 
                                                                   || test.ListingName.ToUpper().StartsWith(pf));                      //match in last name
        }

        private bool MatchesPrefix(Contact test) { return MatchesPrefix(test, pfx); }
        /// <summary>
        /// Sorts by uppercase listing name first; display name and telephone only break ties.
        /// </summary>
        private static string ViewKey(Contact c) { return c.ListingName.ToUpper() + c.DisplayName + c.Telephone; }

        private bool TelephoneMatch(string telephone, string test)//returns true if the telephone number starts with test
        {
            string test_numbers = test.Replace(" ", "").Replace("-", "");
            string telephone_numbers = telephone.Replace(" ", "").Replace("-", "");

            // Spaces and dashes are ignored on both sides. For a number that starts with "+", the
            // first three characters are also skipped: "+44 123-45" becomes "+4412345", and "123"
            // matches its tail "12345".
            return telephone_numbers.StartsWith(test_numbers) || (telephone_numbers.StartsWith("+") && telephone_numbers.Length > 3 && telephone_numbers.Substring(3).StartsWith(test_numbers));
        }
    }
}
