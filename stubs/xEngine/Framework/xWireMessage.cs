// Stand-in for the maker's xEngine framework: the wire messages between 006_MySqlClient and the
// query server (xwmQueryServerRequest, xwmQueryServerResponse) and their framing.
// A frame is a 12-byte header - the magic "xWM1", the message type (Int32) and the body's length
// (Int32), little-endian - followed by the body written with BinaryWriter: the header members,
// QueryType, Params (count, then key/value pairs), BinaryBlob (length or -1), then the type's own.
using System;
using System.IO;
using System.Text;

namespace xEngine.Framework
{
    public abstract class xWireMessageBase
    {
        internal const int HeaderSize = 12;
        internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("xWM1");

        public kvKey SendingEntityUidType { get; set; }
        public Guid SendingEntityUid { get; set; }
        public kvKey RecipientEntityUidType { get; set; }
        public Guid RecipientEntityUid { get; set; }
        public Guid RefMessageUid { get; set; }
        public Guid SourceDeviceUid { get; set; }
        public kvQueryType QueryType { get; set; }
        public xParamDictionary Params { get; set; } = new xParamDictionary();
        public byte[] BinaryBlob { get; set; }

        protected abstract int MessageType { get; }
        protected virtual void WriteBody(BinaryWriter w_) { }
        protected virtual void ReadBody(BinaryReader r_) { }

        /// <summary>The whole frame, header and body.</summary>
        public byte[] Serialize()
        {
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body, Encoding.UTF8))
            {
                w.Write((int)SendingEntityUidType); w.Write(SendingEntityUid.ToByteArray());
                w.Write((int)RecipientEntityUidType); w.Write(RecipientEntityUid.ToByteArray());
                w.Write(RefMessageUid.ToByteArray()); w.Write(SourceDeviceUid.ToByteArray());
                w.Write((int)QueryType);
                var prms = Params ?? new xParamDictionary();
                w.Write(prms.Count);
                foreach (var kv in prms) { w.Write(kv.Key); WriteString(w, kv.Value); }
                w.Write(BinaryBlob == null ? -1 : BinaryBlob.Length);
                if (BinaryBlob != null) w.Write(BinaryBlob);
                WriteBody(w);
            }
            byte[] b = body.ToArray();
            var frame = new byte[HeaderSize + b.Length];
            Buffer.BlockCopy(Magic, 0, frame, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(MessageType), 0, frame, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(b.Length), 0, frame, 8, 4);
            Buffer.BlockCopy(b, 0, frame, HeaderSize, b.Length);
            return frame;
        }

        /// <summary>Takes the next whole message out of the parse state; null while it is incomplete.</summary>
        public static xWireMessageBase Deserialize(xWireParseState ps_)
        {
            if (!ps_.TryParseHeader()) return null;
            int type = ps_.MessageType;
            byte[] body = ps_.TakeBody();

            xWireMessageBase msg;
            if (type == xwmQueryServerRequest.TypeId) msg = new xwmQueryServerRequest();
            else if (type == xwmQueryServerResponse.TypeId) msg = new xwmQueryServerResponse();
            else throw new InvalidDataException("Unknown wire message type " + type);

            using (var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8))
            {
                msg.SendingEntityUidType = (kvKey)r.ReadInt32(); msg.SendingEntityUid = new Guid(r.ReadBytes(16));
                msg.RecipientEntityUidType = (kvKey)r.ReadInt32(); msg.RecipientEntityUid = new Guid(r.ReadBytes(16));
                msg.RefMessageUid = new Guid(r.ReadBytes(16)); msg.SourceDeviceUid = new Guid(r.ReadBytes(16));
                msg.QueryType = (kvQueryType)r.ReadInt32();
                for (int n = r.ReadInt32(); n > 0; n--) msg.Params[r.ReadString()] = ReadString(r);
                int len = r.ReadInt32();
                msg.BinaryBlob = len < 0 ? null : r.ReadBytes(len);
                msg.ReadBody(r);
            }
            return msg;
        }

        protected static void WriteString(BinaryWriter w_, string s_)
        {
            w_.Write(s_ != null);
            if (s_ != null) w_.Write(s_);
        }

        protected static string ReadString(BinaryReader r_)
        {
            return r_.ReadBoolean() ? r_.ReadString() : null;
        }
    }

    public class xwmQueryServerRequest : xWireMessageBase
    {
        internal const int TypeId = 1;

        public string DbName { get; set; }
        public string QueryString { get; set; }
        public string LockRecId { get; set; }
        public int LockRecNo { get; set; } = -1;
        public int LockType { get; set; } = -1;

        protected override int MessageType { get { return TypeId; } }

        protected override void WriteBody(BinaryWriter w_)
        {
            WriteString(w_, DbName); WriteString(w_, QueryString); WriteString(w_, LockRecId);
            w_.Write(LockRecNo); w_.Write(LockType);
        }

        protected override void ReadBody(BinaryReader r_)
        {
            DbName = ReadString(r_); QueryString = ReadString(r_); LockRecId = ReadString(r_);
            LockRecNo = r_.ReadInt32(); LockType = r_.ReadInt32();
        }
    }

    public class xwmQueryServerResponse : xWireMessageBase
    {
        internal const int TypeId = 2;

        public kvErrorCode ErrorCode { get; set; }

        protected override int MessageType { get { return TypeId; } }

        protected override void WriteBody(BinaryWriter w_) { w_.Write((int)ErrorCode); }

        protected override void ReadBody(BinaryReader r_) { ErrorCode = (kvErrorCode)r_.ReadInt32(); }
    }

    /// <summary>Collects the bytes read from a socket until a whole message is there
    /// (a message can arrive in several reads, and one read can hold more than one message).</summary>
    public class xWireParseState
    {
        private byte[] m_buf = new byte[4096];
        private int m_len;

        public int MessageType { get; private set; }
        public int BodyLength { get; private set; }

        public void AppendData(byte[] data_, int length_)
        {
            if (m_len + length_ > m_buf.Length)
                Array.Resize(ref m_buf, Math.Max(m_buf.Length * 2, m_len + length_));
            Buffer.BlockCopy(data_, 0, m_buf, m_len, length_);
            m_len += length_;
        }

        /// <summary>True when the buffer holds a whole message; throws on a frame that is not ours.</summary>
        public bool TryParseHeader()
        {
            if (m_len < xWireMessageBase.HeaderSize) return false;
            for (int i = 0; i < 4; i++)
                if (m_buf[i] != xWireMessageBase.Magic[i]) throw new InvalidDataException("Not an xWire message");
            MessageType = BitConverter.ToInt32(m_buf, 4);
            BodyLength = BitConverter.ToInt32(m_buf, 8);
            if (BodyLength < 0) throw new InvalidDataException("Bad xWire message length");
            return m_len - xWireMessageBase.HeaderSize >= BodyLength;
        }

        internal byte[] TakeBody()
        {
            int total = xWireMessageBase.HeaderSize + BodyLength;
            var body = new byte[BodyLength];
            Buffer.BlockCopy(m_buf, xWireMessageBase.HeaderSize, body, 0, BodyLength);
            Buffer.BlockCopy(m_buf, total, m_buf, 0, m_len - total);
            m_len -= total;
            return body;
        }
    }
}
