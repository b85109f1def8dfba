/*
 * Validates flash image files by reading their raw bytes with MaxxFileInspection, analysing them,
 * and turning any rejection into an InvalidDataException. EnsureNotBlocked relies on the
 * analysis's own Blocker check. VerifyImageFile first requires confirmation, then applies
 * GetInspectionError, then checks the byte length and the markers in the ASCII text of the same
 * bytes.
 */
using MelviRo.Maxxforce.Renrimex;

namespace FlashTool
{
    static class ImageValidator
    {
        internal static void EnsureNotBlocked(string filePath, string module, string revision, bool force)
        {
            // A non-null string from Blocker is the rejection message; null lets the image proceed
            // for this module, revision and force flag.
            string reason = MaxxFileInspection.Analyze(MaxxFileInspection.ReadRaw(filePath)).Blocker(module, revision, force);
            if (reason != null) throw new System.IO.InvalidDataException(reason);
        }

        internal static string GetInspectionError(MelviRo.Maxxforce.Renrimex.MaxxFileInspection inspection)
                {
                        // A null inspection, an identification-only result, a standard module
                        // other than the expected one, or the blocked status all give the same
                        // rejection text.
                        if (inspection == null || inspection.IdentificationOnly || inspection.StandardModule != Resources.UiText.ExpectedStandardModule() || inspection.Status == Resources.UiText.BlockedStatus())
                                return Resources.UiText.ImageRejected();
                        return null;
                }

        internal static void VerifyImageFile(string filePath, bool confirmed)
        {
            // Confirmation is checked before the file is read, so an unconfirmed call never
            // touches the disk.
            if (!confirmed) throw new System.IO.InvalidDataException(Resources.UiText.ImageNotConfirmed());
            byte[] data = MaxxFileInspection.ReadRaw(filePath);
            string error = GetInspectionError(MaxxFileInspection.Analyze(data));
            if (error != null) throw new System.IO.InvalidDataException(error);
            // ASCII decoding replaces non-ASCII bytes with '?', so the marker searches only match
            // ASCII content.
            string text = System.Text.Encoding.ASCII.GetString(data);
            // The length must be exactly 3145728 or 4194304 bytes, the required marker must appear
            // and neither forbidden marker may; every failure gives one generic message.
            if ((data.Length != 3145728 && data.Length != 4194304) || !text.Contains(Resources.UiText.RequiredMarker()) || text.Contains(Resources.UiText.ForbiddenMarker()) || text.Contains(Resources.UiText.OtherForbiddenMarker()))
                throw new System.IO.InvalidDataException(Resources.UiText.ImageInvalid());
        }
    }
}
