/*
 * Holds one device HTTP reply: the body bytes, the status code text as received, that text parsed
 * into ResponseCodeEnum, and an optional location string. Both constructors store the buffer, then
 * parse the code, and only the three-argument one sets the location, so the location is null
 * otherwise. Fields are set only at construction and exposed read-only. Deriving from
 * MarshalByRefObject lets the object be used across remoting boundaries by reference.
 */
using System;
using System.Security.Permissions;

namespace HPServiceCommunicator
{
	/// <summary>
	/// Encapsulates the device response from an http device
	/// </summary>
	public class DeviceResponse : MarshalByRefObject
	{
        #region Enums
        /// <summary>
        /// Each member's value is its HTTP status number, so parsing "404" yields NotFound404.
        /// DeviceDisconnected (904) sits outside the HTTP ranges, and Unknown (-999) is the
        /// fallback when parsing fails.
        /// </summary>
        public enum ResponseCodeEnum
        {
            Continue100 = 100,
            SwitchingProtocols101 = 101,
            OK200 = 200,
            Created201 = 201,
            Accepted202 = 202,
            NonAuthoritativeInformation203 = 203,
            NoContent204 = 204,
            ResetContent205 = 205,
            PartialContent206 = 206,
            MultipleChoices300 = 300,
            MovedPermanently301 = 301,
            Found302 = 302,
            NotModified304 = 304,
            UseProxy305 = 305,
            UnUsed306 = 306,
            TemporaryRedirect307 = 307,
            BadRequest400 = 400,
            Unauthorized401 = 401,
            PaymentRequired402 = 402,
            Forbidden403 = 403,
            NotFound404 = 404,
            MethodNotAllowed405 = 405,
            NotAcceptable406 = 406,
            ProxyAuthenticationRequired407 = 407,
            RequestTimeout408 = 408,
            Conflict409 = 409,
            Gone410 = 410,
            LengthRequired411 = 411,
            PreconditionFailed412 = 412,
            RequestEntityTooLarge413 = 413,
            UnsupportedMediaType415 = 415,
            RequestedRangeNotSatisfiable416 = 416,
            ExpectationFailed417 = 417,
            InternalServerError500 = 500,
            NotImplemented501 = 501,
            BadGateway502 = 502,
            ServiceUnavailable503 = 503,
            GatewayTimeout504 = 504,
            HTTPVersionNotSupported505 = 505,
            DeviceDisconnected = 904,
            Unknown = -999
        }
        #endregion
        
        #region Members
        
        byte[] _responseBuffer;
        ResponseCodeEnum _responseCode;
        string _rawResponseCode;
        string _location;

        public DeviceResponse(byte[] responseBuffer, string rawResponseCode)
        {
            this.SetResponseBuffer(responseBuffer);
            this.SetResponseCode(rawResponseCode);
        }
        public DeviceResponse(byte[] responseBuffer, string rawResponseCode, string location)
        {
            this.SetResponseBuffer(responseBuffer);
            this.SetResponseCode(rawResponseCode);
            this.SetLocation(location);
        }

        #endregion
        #region Properties

        public byte[] ResponseBuffer
        {
            get
            { return _responseBuffer; }
        }

        public string Location
        {
            get
            { return _location; }
        }

        public ResponseCodeEnum ResponseCode
        {
            get
            {
                return _responseCode;
            }
        }
        
        public string RawResponseCode
        {
            get
            {
                return _rawResponseCode;
            }
        }

        #endregion
        #region Unmarshalled Methods


        private void SetResponseBuffer(byte[] responseBuffer)
        {
            _responseBuffer = responseBuffer;
        }
        
        private void SetLocation(string location)
        {
            _location = location;
        }

        private void SetResponseCode(string response)
        {
            // The raw text is stored before parsing, so callers can still read it when the parsed
            // code falls back to Unknown.
            _rawResponseCode = response;
            try
            {
                // Enum.Parse accepts a member name such as "OK200" or a numeric string. A number
                // with no member, such as "303", does not throw; it gives the value 303, which
                // matches none of the named members. Null or non-numeric text such as "abc"
                // throws, which the catch turns into Unknown.
                _responseCode = (ResponseCodeEnum)Enum.Parse(typeof(ResponseCodeEnum), response);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("DeviceResponse.SetResponseCode(): Could not parse response code {0}: {1}", response, ex.Message);
                _responseCode = ResponseCodeEnum.Unknown;
            }
        }

        /// <summary>
        /// This simply returns the base lease, and the link demand limits direct callers to code
        /// granted the Infrastructure permission.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override Object InitializeLifetimeService()
        {
            return base.InitializeLifetimeService();
        }

        #endregion
    }
}
