/*
 * Groups the string markers for integration output into nested classes: success and failure
 * results, true and false flags for each integration, and export section markers. Each export
 * marker is a short code with =+= on both sides.
 */
namespace Agent
{
    internal static class Integrations
    {
        internal static class ResultMarkers
        {
            internal const string SuccessMarker = "SUCCESS";
            internal const string FailureMarker = "FAILURE";
        }

        /// <summary>
        /// Each flag value starts with its integration's prefix, so the true and false values of
        /// one integration never equal those of another.
        /// </summary>
        internal static class EaglesoftFlags
        {
            internal const string EaglesoftTrue = "EAGLESOFT_TRUE";
            internal const string EaglesoftFalse = "EAGLESOFT_FALSE";
        }

        internal static class DentrixFlags
        {
            internal const string DentrixTrue = "DENTRIX_TRUE";
            internal const string DentrixFalse = "DENTRIX_FALSE";
        }

        internal static class ExportMarkers
        {
            /// <summary>
            /// The rest of this class keeps the same shape, for example CAT becomes =+=CAT=+=, so a
            /// new marker should follow it.
            /// </summary>
            internal const string AuMarker = "=+=AU=+=";
            internal const string GuMarker = "=+=GU=+=";
            internal const string GpMarker = "=+=GP=+=";
            internal const string MgidMarker = "=+=MGID=+=";
            internal const string MaidMarker = "=+=MAID=+=";
            internal const string MsuMarker = "=+=MSU=+=";
            internal const string Ess3UbMarker = "=+=ESS3UB=+=";
            internal const string Ess3UokMarker = "=+=ESS3UOK=+=";
            internal const string CatMarker = "=+=CAT=+=";
            internal const string CuMarker = "=+=CU=+=";
            internal const string CpMarker = "=+=CP=+=";
            internal const string EmajvMarker = "=+=EMAJV=+=";
            internal const string EminvMarker = "=+=EMINV=+=";
            internal const string EsfdMarker = "=+=ESFD=+=";
            internal const string DxvMarker = "=+=DXV=+=";
            internal const string DxcsMarker = "=+=DXCS=+=";
        }
    }
}
