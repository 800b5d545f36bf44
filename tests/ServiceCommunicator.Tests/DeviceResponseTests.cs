using Xunit;

namespace HPServiceCommunicator.Tests
{
    /// <summary>
    /// The rules by which a DeviceResponse reads the response code it is given
    /// </summary>
    public class DeviceResponseTests
    {
        /// <summary>
        /// A bare number or an enum member's name gives that member, while other text such as a
        /// status line gives Unknown; RawResponseCode always keeps the text as given.
        /// </summary>
        [Theory]
        [InlineData("404", DeviceResponse.ResponseCodeEnum.NotFound404)]
        [InlineData("Created201", DeviceResponse.ResponseCodeEnum.Created201)]
        [InlineData("HTTP/1.1 200", DeviceResponse.ResponseCodeEnum.Unknown)]
        public void ReadsTheResponseCodeAndKeepsTheRawText(string raw, DeviceResponse.ResponseCodeEnum expected)
        {
            DeviceResponse response = new DeviceResponse(new byte[0], raw, "/loc");

            Assert.Equal(expected, response.ResponseCode);
            Assert.Equal(raw, response.RawResponseCode);
        }
    }
}
