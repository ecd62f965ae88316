/*
 * Numeric codes for authentication messages and fields and for client session requests; unassigned
 * members take the previous value plus one.
 */
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    enum AuthMsgID
    {
        AuthenticateUserReq = 1,
        AuthenticateUserRes,
        ValidateTicketReq,
        ValidateTicketRes
    }
    enum AuthFieldID
    {
        AuthUserName = 1,
        AuthPassword,
        AuthServerID,
        AuthClientID
    }

    enum ClientMessageID
    {
        Unknown = 0,
        CreateNewSessionReq,
        ReconnectToSessionReq = 5,
        RedirectToSessionReq = 7,
    }
}
