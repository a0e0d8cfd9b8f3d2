/*
 * Plain data holders with auto-properties and no behaviour of their own. Contact keeps name,
 * address, email and several phone and fax numbers as strings, and links to Phonebook entries
 * through PhonebookList. DbEntry holds a similar contact record under German column-style names,
 * plus nullable integer markers and a separate string id.
 */
using System;
using System.Collections.Generic;

namespace GarmeMex
{
    public class Contact
    {
        public string Business { get; set; }

        public string Business2 { get; set; }

        public string Business_fax { get; set; }

        public string city { get; set; }

        public string Company { get; set; }

        public string Contact_name { get; set; }

        public string Email { get; set; }

        public string first_name { get; set; }

        public string Home { get; set; }

        public string Home2 { get; set; }

        public string Home_fax { get; set; }

        public int Id { get; set; }

        public string last_name { get; set; }

        public string Mobile { get; set; }

        public string Mobile2 { get; set; }

        public string Other { get; set; }

        /// <summary>
        /// No initializer, so this stays null until a caller assigns a list.
        /// </summary>
        public List<Phonebook> PhonebookList { get; set; }

        public string street { get; set; }

        public string zip_code { get; set; }
    }

    /// <summary>
    /// Pairs a number with its type label, both kept as plain strings.
    /// </summary>
    public class NumberList
    {
        public string number { get; set; }
        public string num_type { get; set; }
    }

    public class Phonebook
    {
        public int Id { get; set; }
        public string MemberSelect { get; set; }
        public string Name { get; set; }
        public int Total { get; set; }
    }

    public class DbEntry
    {
        /// <summary>
        /// A 64-bit key, unlike the int Id used by Contact and Phonebook, so copying it into those
        /// needs an explicit narrowing cast.
        /// </summary>
        public Int64 ID { get; set; }
        public string Firma { get; set; }
        public string Name { get; set; }
        public string Vorname { get; set; }
        public string Strasse { get; set; }
        public string PLZ { get; set; }
        public string Ort { get; set; }
        public string Telefon_Privat { get; set; }
        public string Telefon_Geschaeft { get; set; }
        public string Mobiltelefon1 { get; set; }
        public string Mobiltelefon2 { get; set; }
        public string EMail { get; set; }
        public string Extra1 { get; set; }
        public string Extra2 { get; set; }
        /// <summary>
        /// These nullable ints read as null when unset, which keeps a missing value distinct from a
        /// stored 0.
        /// </summary>
        public int? FromDatabase { get; set; }
        public int? IDNumber { get; set; }
        public int? YeastarID { get; set; }
        public int? ToSync { get; set; }
        public string ApId { get; set; }
        public int? Removed { get; set; }
    }
}
