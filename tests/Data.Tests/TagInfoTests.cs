using MelviRix.Data.Core;
using Xunit;

namespace Data.Tests
{
    public class TagInfoTests
    {
        static TagInfo Tag(ChannelType type, DataType dataType = DataType.Float)
        {
            var tag = new TagInfo { dataType = (int)dataType };
            tag.channelInfo.type = (int)type;
            return tag;
        }

        [Fact]
        public void ChannelKindPredicatesReadTheKindBitsOfTheChannelType()
        {
            // The kind bits sit beside the value-type bits; a float channel of no kind is normal.
            Assert.True(Tag(ChannelType.Float).IsNormal());
            Assert.False(Tag(ChannelType.Float).IsBit());
            TagInfo stream = Tag(ChannelType.Float | ChannelType.Stream);
            Assert.True(stream.IsStream());
            Assert.False(stream.IsNormal());
            Assert.Equal(TagInfo.TAG_TYPE_STREAM, stream.channelInfo.type & (int)ChannelType.KindMask);
            Assert.True(Tag(ChannelType.Float | ChannelType.Framing).IsFraming());
            Assert.True(Tag(ChannelType.Float | ChannelType.Transient).IsTransient());
            Assert.True(Tag(ChannelType.Float | ChannelType.Event).IsEvent());
            Assert.True(Tag(ChannelType.Float | ChannelType.Status).IsStatus());
            Assert.True(Tag(ChannelType.Float | ChannelType.Relative).IsRelative());
            Assert.False(Tag(ChannelType.Float | ChannelType.Relative).IsStream());
            // A bit channel is one stored in one byte; a latched one also has the latch bit.
            Assert.True(Tag(ChannelType.Bool, DataType.Bool).IsBit());
            Assert.False(Tag(ChannelType.Bool, DataType.Bool).IsLatch());
            Assert.True(Tag(ChannelType.Bool | ChannelType.LatchMask, DataType.Bool).IsLatch());
            Assert.False(Tag(ChannelType.Float | ChannelType.LatchMask).IsLatch());
        }
    }
}
