/*
 * Location parts joined into one label that prefers the state code over the state name.
 */
namespace VideoImport.Models;

public record PlaceInfo(string City, string State, string StateCode, string CountryCode)
{
    public static readonly PlaceInfo None = new("", "", "", "");

    public string Local
    {
        get
        {
            var st = StateText;
            // For example, City "Recife" with StateCode "PE" gives "Recife-PE", and an empty City
            // gives just "PE".
            if (City.Length > 0 && st.Length > 0) return City + "-" + st;
            return City.Length > 0 ? City : st;
        }
    }

    public string StateText => StateCode.Length > 0 ? StateCode : State;

    /// <summary>
    /// StateCode and CountryCode are not considered.
    /// </summary>
    public bool IsEmpty => City.Length == 0 && State.Length == 0;
}
