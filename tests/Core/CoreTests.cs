namespace Zalbevan.Tests
{
    using System;
    using Xunit;

    public class CoreTests
    {
        [Fact]
        public void LpsSessionKeepsItsFirstSessionAndTakesOnlyARealHostId()
        {
            LpsSession.Initialize(null, "10.0");
            var sessionId = LpsSession.SessionId;
            Assert.True(Guid.TryParse(sessionId, out _));
            Assert.Equal(LpsSession.UnknownHostId, LpsSession.HostId);

            var hostId = new Zalbevan.PlatformSharedApi.NativeMethods().GetHostId();
            LpsSession.Initialize(hostId, "11.0");
            Assert.Equal(sessionId, LpsSession.SessionId);
            Assert.Equal("10.0", LpsSession.OsVersion);
            Assert.Equal(hostId, LpsSession.HostId);

            LpsSession.Initialize(new String('1', 64), null);
            Assert.Equal(hostId, LpsSession.HostId);
        }

        [Fact]
        public void ErrorCodesTurnIntoExceptionsWithTheirCodeAndMessage()
        {
            Assert.True(ZalbevanErrorCodes.Success.RaiseExceptionOnError());
            var ex = Assert.Throws<ZalbevanException>(() => ZalbevanErrorCodes.AccessDenied.RaiseExceptionOnError());
            Assert.Equal(5, ex.ErrorCode);
            Assert.False(ZalbevanErrorCodes.GenericError.IsSuccess());

            Assert.Equal("Access is denied", new ZalbevanException(ZalbevanErrorCodes.AccessDenied).Message);
            Assert.Equal("Error Code (99)", new ZalbevanException((ZalbevanErrorCodes)99).Message);
            Assert.Equal(-1, new ZalbevanException("plain").ErrorCode);
        }
    }
}
