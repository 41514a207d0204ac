using System.Linq;
using System.Windows.Forms;
using WindowsSms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmsSender.Tests
{
    public class ContactListTests
    {
        [Fact]
        public void ListingNameIsLastCommaFirstWhereDisplayNameEndsInLastName()
        {
            // "Last, rest" only where DisplayName ends in LastName; otherwise DisplayName is kept
            // as it is.
            Assert.Equal("Smith, John Paul", new Contact("John Paul Smith", "John", "Smith", "1").ListingName);
            Assert.Equal("Madonna", new Contact("Madonna", "Madonna", "", "1").ListingName);
            Assert.Equal("The Boss", new Contact("The Boss", "Bruce", "Springsteen", "1").ListingName);
        }

        [Fact]
        public void SearchFiltersByNameLastNameAndNumberAndKeepsNamesakes()
        {
            ListBox list = new ListBox();
            // The list gets its handle before contacts are added; they appear asynchronously,
            // hence the WaitFor.
            list.CreateControl();
            // No ProtocolServer is needed because FetchAll is never called.
            ContactList contacts = new ContactList(null, list, list.Items);
            contacts.Contact(new Contact("John Smith", "John", "Smith", "+491701111111"));
            contacts.Contact(new Contact("Anna Berg", "Anna", "Berg", "030 1234567"));
            contacts.Contact(new Contact("Zoe Adams", "Zoe", "Adams", "+447700900123"));
            contacts.Contact(new Contact("Bob", "Bob", "", "555"));
            contacts.Contact(new Contact("John Smith", "John", "Smith", "0171"));
            ProtocolServerTests.WaitFor(() => list.Items.Count == 5);
            // Ordered by last name, with Bob ordered as "Bob"; the two John Smiths are both kept.
            Assert.Equal(new[] { "Zoe Adams", "Anna Berg", "Bob", "John Smith", "John Smith" }, Names(list));

            contacts.SetPrefix("jo");
            Assert.Equal(new[] { "John Smith", "John Smith" }, Names(list));
            contacts.SetPrefix("adam");
            Assert.Equal(new[] { "Zoe Adams" }, Names(list));
            contacts.SetPrefix("+4917");
            Assert.Equal(new[] { "John Smith" }, Names(list));
            contacts.SetPrefix("7700");
            Assert.Equal(new[] { "Zoe Adams" }, Names(list));
            // Punctuation in the search does not count: "030-12" finds "030 1234567".
            contacts.SetPrefix("030-12");
            Assert.Equal(new[] { "Anna Berg" }, Names(list));
            contacts.SetPrefix("b");
            Assert.Equal(new[] { "Anna Berg", "Bob" }, Names(list));
            contacts.SetPrefix("bo");
            Assert.Equal(new[] { "Bob" }, Names(list));
            // Widening the search again brings back contacts that a narrower one hid.
            contacts.SetPrefix("b");
            Assert.Equal(new[] { "Anna Berg", "Bob" }, Names(list));
            contacts.SetPrefix("xyz");
            Assert.Empty(Names(list));
            contacts.SetPrefix("");
            Assert.Equal(new[] { "Zoe Adams", "Anna Berg", "Bob", "John Smith", "John Smith" }, Names(list));
        }

        private static string[] Names(ListBox list)
        {
            return list.Items.Cast<Contact>().Select(c => c.DisplayName).ToArray();
        }
    }
}
