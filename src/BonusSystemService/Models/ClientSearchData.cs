/*
 * Records how the client was found. IsPointsWriteOffAvailable uses SearchType to allow write-off
 * for a code search, or for a phone search when the setting allows it.
 */
namespace LormeDor.Plugin.Front.UDS.BonusSystemService.Models
{
    public class ClientSearchData
    {
        #region [ Constructors ]

        public ClientSearchData(ClientSearch searchType, string searchValue)
        {
            SearchType = searchType;
            SearchValue = searchValue;
        }

        #endregion [ Constructors ]

        #region [ Properties ]

        public ClientSearch SearchType { get; set; }

        public string SearchValue { get; set; }

        #endregion [ Properties ]
    }
}
