/*
 * Reads the AVI (RIFF) container that trail cameras write: the video stream's size and frame rate
 * from its stream header and format, and its H.264 data, joined chunk by chunk into one Annex B
 * byte stream that ffmpeg can decode from a pipe. Anything else throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace PhotoScan.Core.Video;

/// <summary>The video stream of an AVI file; FrameCount is the number of video chunks.</summary>
public sealed record AviVideo(int Width, int Height, double Fps, byte[] AnnexB, int FrameCount)
{
    private static readonly string[] H264 = ["H264", "X264", "AVC1"];

    public static AviVideo Read(byte[] bytes)
    {
        if (bytes.Length < 12 || Id(bytes, 0) != "RIFF")
            throw new InvalidDataException("Not an AVI file.");

        var reader = new Reader(bytes);
        // The first RIFF holds the headers; an OpenDML file goes on in further RIFF "AVIX" parts.
        reader.Walk(0, bytes.Length, inMovi: false);

        var video = reader.Streams.FindIndex(s => s.Type == "vids");
        if (video < 0) throw new InvalidDataException("The AVI file has no video stream.");
        var stream = reader.Streams[video];
        if (!H264.Contains(stream.Compression.ToUpperInvariant()) && !H264.Contains(stream.Handler.ToUpperInvariant()))
            throw new InvalidDataException($"The video stream is {stream.Compression}, not H.264.");
        if (stream.Scale == 0 || stream.Rate == 0)
            throw new InvalidDataException("The video stream has no frame rate.");

        var data = new MemoryStream();
        var frames = 0;
        var prefix = video.ToString("00");
        foreach (var (id, offset, size) in reader.Chunks)
        {
            if (!id.StartsWith(prefix, StringComparison.Ordinal) || id[2..] is not ("dc" or "db")) continue;
            data.Write(bytes, offset, size);
            frames++;
        }
        return new AviVideo(stream.Width, Math.Abs(stream.Height), (double)stream.Rate / stream.Scale, data.ToArray(), frames);
    }

    private static string Id(byte[] bytes, int offset) => Encoding.ASCII.GetString(bytes, offset, 4);

    private sealed record StreamInfo(string Type, string Handler, uint Scale, uint Rate)
    {
        public string Compression { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
    }

    private sealed class Reader(byte[] bytes)
    {
        public List<StreamInfo> Streams { get; } = [];
        public List<(string Id, int Offset, int Size)> Chunks { get; } = [];

        // Chunks are word-aligned: an odd size is followed by one pad byte.
        public void Walk(int start, int end, bool inMovi)
        {
            for (var at = start; at + 8 <= end;)
            {
                var id = Id(bytes, at);
                var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4)), (uint)(end - at - 8));
                var body = at + 8;
                if (id is "RIFF" or "LIST" && size >= 4)
                    Walk(body + 4, body + size, inMovi || Id(bytes, body) == "movi");
                else if (id == "strh" && size >= 28)
                    Streams.Add(new StreamInfo(Id(bytes, body), Id(bytes, body + 4),
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(body + 20)),
                        BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(body + 24))));
                else if (id == "strf" && size >= 20 && Streams.Count > 0 && Streams[^1].Type == "vids")
                {
                    Streams[^1].Width = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(body + 4));
                    Streams[^1].Height = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(body + 8));
                    Streams[^1].Compression = Id(bytes, body + 16);
                }
                else if (inMovi)
                    Chunks.Add((id, body, size));
                at = body + size + (size & 1);
            }
        }
    }
}
