using System;
using System.ComponentModel;

namespace WindowsSms
{
	/// <summary>
	/// Represents a Contact. This is used to contact a Windows CE phonebook.
	/// Currently, only some properties are supported.
	/// </summary>
	public class Contact
	{
		public string DisplayName;
		public string FirstName;
		public string LastName;
		public string Telephone;
		/// <summary>
		/// Each record in the phonebook has five "name fields", namely
		/// DisplayName (for displaying some information about a contact),
		/// FirstName, LastName, which are fairly self-explaining, Telephone (mobile number of contact),
		/// and ListingName.
		/// 
		/// ListingName may contain one of these values:
		///   "{LastName}, {FirstName}"
		///   or "{DisplayName}" if the preceeding doesn't work
		/// 
		/// That way, each user can sort the Contacts List as he wishes, but it still remains presentable.
		/// </summary>
		public string ListingName;
		public Contact()
		{
			DisplayName = FirstName = LastName = Telephone = "";
			// GenListingName reads all four name fields, so they must be set before it runs.
			ListingName = this.GenListingName();
		}
		public Contact(string displayName, string firstName, string lastName, string telephone)
		{
			DisplayName = displayName;
			FirstName = firstName;
			LastName = lastName;
			Telephone = telephone;
			ListingName = this.GenListingName();
		}
		/// <summary>
		/// Call this after changing any name field; ListingName is not recomputed on its own.
		/// </summary>
		public void Update()
		{
			ListingName = this.GenListingName();
		}
		public string ListingEntry
		{
			get{ return ListingName + " <" + Telephone + ">";}
		}
		public string DisplayEntry
		{
			get
			{return DisplayName + " <" + Telephone + ">";}
		}
		/// <summary>
		/// Example: DisplayName "John Paul Smith", FirstName "John", LastName "Smith" gives "Smith,
		/// John Paul". It falls back to DisplayName when that has no space, when LastName is empty,
		/// or when " " + LastName is not found.
		/// </summary>
		private string GenListingName()
		{
			if ((DisplayName.IndexOf(" ") == - 1) || (LastName == ""))
				return DisplayName;
			int pos = DisplayName.LastIndexOf(" " + LastName);
			if (pos == -1)
				return DisplayName;
			string newListingName = LastName + ", ";
			// If FirstName is not found, the first-name part starts at the beginning of
			// DisplayName.
			int fpos = DisplayName.IndexOf(FirstName);
			if (fpos == -1)
				fpos = 0;
			newListingName += DisplayName.Substring(fpos, pos - fpos).Trim();
			return newListingName;
		}
		/// <summary>
		/// ListingName is derived, so it is left out of equality and the hash.
		/// </summary>
		public override bool Equals(object other)
		{
			if (other is Contact)
			{
				Contact o = (Contact)other;
				return (DisplayName == o.DisplayName) && (FirstName == o.FirstName) &&
					(LastName == o.LastName) && (Telephone == o.Telephone);
			}
			return false;
		}
		public override int GetHashCode()
		{
			return DisplayName.GetHashCode() + FirstName.GetHashCode() + LastName.GetHashCode() + Telephone.GetHashCode();
		}
	}
}
