/*
 * Checks that registering the message resources gives every value of three code enums a non-empty
 * text, and that InstantMessage.Alloc builds its text, type and object ID from that text. Each
 * test calls MessageRegister.Register first, because the lookup is filled by it.
 */
using System;
using MelviRix.Message;
using Xunit;

namespace Message.Tests
{
    public class InstantMessageTests
    {
        [Fact]
        public void AllocGivesTheCodeTextFromTheResource()
        {
            MessageRegister.Register();

            InstantMessage message = InstantMessage.Alloc(7, InstantMessageCode.IMDeviceCommError, "Heat run", "Recorder 1");

            // The code's text has its two arguments filled in, and the code alone chooses the Test
            // type.
            Assert.Equal("Test Heat run: device Recorder 1 lost communication.", message.Message);
            Assert.Equal(InstantMessageType.Test, message.Type);
            Assert.Equal(7, message.ObjectID);
        }

        [Theory]
        [InlineData(typeof(ErrorCode))]
        [InlineData(typeof(WarningCode))]
        [InlineData(typeof(MessageCode))]
        public void RegisterGivesEveryCodeAText(Type codeEnum)
        {
            MessageRegister.Register();

            // Each code is taken as an int, the key the resource helper is asked with.
            foreach (int code in Enum.GetValues(codeEnum))
            {
                Assert.False(string.IsNullOrEmpty(ResourceHelper.Helper.GetString(code)), codeEnum.Name + " " + code);
            }
        }
    }
}
