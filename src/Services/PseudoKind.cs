/*
 * Declares an enumeration of five named kinds in the services namespace.
 */
namespace KVDT.Services
{
    internal enum PseudoKind { Nachname, Vorname, Strasse, Hausnummer, Telefon }
}
