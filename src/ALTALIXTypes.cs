using System;

namespace TorviRa
{
    /// <summary>
    /// Result of the last call to the license server, read through ALTALIXWebLicense.LastError.
    /// </summary>
    public enum ALTALIXError
    {
        ERROR_SUCCESS,
        ERROR_TRY_CATCH,
        ERROR_SUBSCRIPTION_EXPIRED,
        ERROR_INVALID_USER_PWD,
        ERROR_SN_BLOCKED,
        ERROR_ACCOUNT_DISABLED,
        ERROR_ACCOUNT_EXPIRED,
        ERROR_MAX_LOGIN,
        ERROR_OTHER_MACHINE,
        ERROR_FILES_NONE,
        ERROR_FILES_DOWNLOAD_FAILED,
        ERROR_FILES_MIME_ERROR,
        ERROR_FILES_INVALID_ID,
        ERROR_FILES_UPLOAD_FAILED,
        ERROR_FILES_DELETE_FAILED,
        ERROR_WEB_BAD_REQUEST,
        ERROR_WEB_SERVER_NOT_FOUND,
        ERROR_WEB_NO_CONNECTION,
        ERROR_WEB_EXCEPTION,
        ERROR_XML_EXCEPTION,
        ERROR_SESSION_EXPIRED,
        ERROR_SESSION_INVALID
    }

    /// <summary>
    /// Product the login granted, from the product code of the login reply.
    /// </summary>
    public enum ALTALIXLicense
    {
        read,
        scan,
        bw
    }

    public enum ALTALIXFileType
    {
        NONE,
        K3S,
        T_K3S,
        KWL,
        KWP,
        DIC,
        P_SRP,
        S_SRP,
        KPM,
        OST,
        T_K3T,
        LOG
    }

    public enum ALTALIXFileStatus
    {
        NEW,
        CHANGED,
        SYNCED,
        ERROR_SYNCED,
        DELETED
    }

    /// <summary>
    /// One settings file of the user; the list holds references, so its entries are changed in
    /// place.
    /// </summary>
    public class ALTALIXFile
    {
        public string FileName;
        public int FileID;
        public DateTime LastChanged;
        public string Language;
        public string FilePath;
        public ALTALIXFileType FileType;
        public ALTALIXFileStatus FileStatus;
    }
}
