using System;
using System.IO;
using System.Threading;
using App.Licensing;
using Dictation2;

namespace Dictation{
 internal sealed class StageTimeoutException:TimeoutException{
  private string stage;
  private int timeoutMilliseconds;
  public StageTimeoutException(string stageName,int timeoutMs):base(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','t','i','m','e','d',' ','o','u','t',' ','d','u','r','i','n','g',' '})+stageName+(new string(new char[]{' ','a','f','t','e','r',' '}))+timeoutMs+(new string(new char[]{' ','m','i','l','l','i','s','e','c','o','n','d','s','.'}))){Stage=stageName;TimeoutMilliseconds=timeoutMs;}
  public string Stage{get{return stage;}private set{stage=value;}}
  public int TimeoutMilliseconds{get{return timeoutMilliseconds;}private set{timeoutMilliseconds=value;}}
 }
 internal static class WorkerEntry
 {
  public const string WorkerArgument = "--draranex-media-foundation-worker";
  public static bool TryRun(string[] args,out int exitCode)
  {
   exitCode=0;
   // The worker mode starts only when the worker argument is the sole argument, so normal program
   // arguments never trigger it.
   if(args==null||args.Length!=1||!string.Equals(args[0],new string(new char[]{'-','-','t','a','l','k','y','t','e','x','t','-','m','e','d','i','a','-','f','o','u','n','d','a','t','i','o','n','-','w','o','r','k','e','r'}),StringComparison.Ordinal))
    return false;
   exitCode=Run();
   return true;
  }
  /// <summary>
  /// Exit codes: 0 means the end message was sent, 2 means a MediaException was reported, and 3
  /// means some other exception was wrapped and reported. Errors go to stdout as a protocol
  /// message, so the parent receives them in order after any audio.
  /// </summary>
  private static int Run()
  {
   TextReader reader=WorkerProtocol.OpenStandardInputReader();
   Stream output=Console.OpenStandardOutput();
   try
   {
    string path=WorkerProtocol.DecodeRequest(reader);
    using(var media=MediaFoundationAudioReader.Open(path,CancellationToken.None))
    {
     WorkerProtocol.WriteHeader(output,media.Info);
     byte[]chunk;
     while((chunk=media.ReadChunk(CancellationToken.None))!=null)
     {
      WorkerProtocol.WriteChunk(output,chunk);
     }
     WorkerProtocol.WriteEnd(output);
     return 0;
    }
   }
   catch(MediaException error)
   {
    WorkerProtocol.WriteError(output,error);
    return 2;
   }
   catch(Exception error)
   {
    WorkerProtocol.WriteError(output,ToMediaException(error));
    return 3;
   }
  }
  internal static MediaException ToMediaException(Exception error)
  {
   if(error==null)return new MediaException(RecordingState.Idle7,new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','f','a','i','l','e','d','.'}),0);
   return new MediaException(RecordingState.Idle7,new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','f','a','i','l','e','d',' ','w','i','t','h',' '})+(error.GetType().FullName??error.GetType().Name)+(new string(new char[]{',',' ','H','R','e','s','u','l','t',' ','0','x'}))+error.HResult.ToString(new string(new char[]{'X','8'}))+(new string(new char[]{'.'})),error.HResult,error);
  }
 }
 internal static class WorkerProtocol
 {
  private const int RequestMagic=0x31464D44;
  private const int MaxRequestBytes=128*1024;
  public const int MaxErrorBytes=16*1024;
  public const int MaxAudioChunkBytes=64*1024;
  public const int HeaderBytes=44;
  public const int MessageHeader=1;
  public const int MessageChunk=2;
  public const int MessageEnd=3;
  public const int MessageError=4;
  /// <summary>
  /// The largest request line is the Base64 form of 8 header bytes plus 131072 path bytes. 131080
  /// bytes round up to 43694 groups of 3, and 43694 × 4 characters is 174776.
  /// </summary>
  private const int MaxRequestLineLength = 174776;
  /// <summary>
  /// The request is a magic number, a byte length and the UTF-8 path, Base64-encoded onto a single
  /// line so it travels through a text pipe intact. An empty path or one over 128 KiB is refused.
  /// </summary>
  public static string EncodeRequest(string path)
  {
   byte[]bytes = System.Text.Encoding.UTF8.GetBytes(path??string.Empty);
   if(bytes.Length==0||bytes.Length>MaxRequestBytes)throw new InvalidOperationException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','p','a','y','l','o','a','d',' ','i','s',' ','o','u','t','s','i','d','e',' ','t','h','e',' ','s','u','p','p','o','r','t','e','d',' ','l','i','m','i','t','.'}));
   using(var buffer = new System.IO.MemoryStream())
   using(var writer=new System.IO.BinaryWriter(buffer))
   { writer.Write(RequestMagic);
    writer.Write(bytes.Length);
    writer.Write(bytes);
    writer.Flush();
    return System.Convert.ToBase64String(buffer.ToArray());
   }
  }
  public static TextReader OpenStandardInputReader(){return new StreamReader(Console.OpenStandardInput(),System.Text.Encoding.UTF8,true,4096);}
  public static string DecodeRequest(TextReader reader)
  {
   if(reader==null)throw new ArgumentNullException("reader");
   string line=ReadRequestLine(reader);
   byte[]payload;
   try{payload=Convert.FromBase64String(line);}
   catch(FormatException error){throw new InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','p','a','y','l','o','a','d',' ','i','s',' ','n','o','t',' ','v','a','l','i','d',' ','B','a','s','e','6','4','.'}),error);}
   using(var stream=new System.IO.MemoryStream(payload,false))
    using(var payloadReader=new System.IO.BinaryReader(stream))
    {
     int magic=payloadReader.ReadInt32();
     int length=payloadReader.ReadInt32();
     if(magic!=RequestMagic||length<=0||length>MaxRequestBytes)
      throw new System.IO.InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','s','o','u','r','c','e',' ','p','a','y','l','o','a','d',' ','h','e','a','d','e','r',' ','i','s',' ','i','n','v','a','l','i','d','.'}));
     byte[]pathBytes=ReadExact(payloadReader,length);
     // Bytes left over after the declared path length make the whole request invalid. Truncated
     // input is caught by ReadExact below.
     if(stream.Position!=stream.Length)
      throw new System.IO.InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','s','o','u','r','c','e',' ','p','a','y','l','o','a','d',' ','c','o','n','t','a','i','n','s',' ','e','x','t','r','a',' ','d','a','t','a','.'}));
     // Strict UTF-8 decoding throws on invalid bytes instead of silently replacing them, so a
     // corrupted path cannot turn into a different file name.
     try{return new System.Text.UTF8Encoding(false,true).GetString(pathBytes);}
     catch(System.Text.DecoderFallbackException error){throw new System.IO.InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','s','o','u','r','c','e',' ','p','a','y','l','o','a','d',' ','i','s',' ','n','o','t',' ','v','a','l','i','d',' ','U','T','F','-','8','.'}),(System.Exception)error);}
    }
  }
  /// <summary>
  /// A line may end with LF, CRLF or the end of input. A CR followed by anything else is rejected.
  /// An empty line counts as a missing request.
  /// </summary>
  private static string ReadRequestLine(TextReader reader)
  {
   var line=new System.Text.StringBuilder();
   while(true)
   {
    int current=reader.Read();
    if(current<0||current==10)
     break;
    if(current==13)
    {
     int next=reader.Read();
     if(next==10||next<0)
      break;
     throw new InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','s','o','u','r','c','e',' ','p','a','y','l','o','a','d',' ','c','o','n','t','a','i','n','s',' ','a',' ','m','a','l','f','o','r','m','e','d',' ','l','i','n','e',' ','t','e','r','m','i','n','a','t','o','r','.'}));
    }
    if(line.Length>=MaxRequestLineLength)throw new InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','s','o','u','r','c','e',' ','p','a','y','l','o','a','d',' ','i','s',' ','t','o','o',' ','l','a','r','g','e','.'}));
    line.Append((char)current);
   }
   if(line.Length==0)throw new EndOfStreamException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','s','o','u','r','c','e',' ','p','a','y','l','o','a','d',' ','i','s',' ','m','i','s','s','i','n','g','.'}));
   return line.ToString();
  }
  /// <summary>
  /// Every numeric field is written little-endian and clamped to be non-negative, because the
  /// reader rejects negative sizes and format values. Ticks are the exception: -1 there means an
  /// unknown duration.
  /// </summary>
  public static void WriteHeader(Stream stream,AudioFileInfo info)
  {
   var writer=new System.IO.BinaryWriter(stream);
   writer.Write(MessageHeader);
   writer.Write(Math.Max(0L,info.FileSizeBytes));
   writer.Write(info.Duration.HasValue?info.Duration.Value.Ticks:-1L);
   writer.Write(info.NativeSubtype.ToByteArray());
   writer.Write(Math.Max(0,info.NativeSampleRate));
   writer.Write(Math.Max(0,info.NativeChannelCount));
   writer.Write(Math.Max(0,info.NativeBitsPerSample));
   writer.Flush();
  }
  public static void WriteChunk(Stream stream,byte[]chunk)
  {
   if(chunk==null||chunk.Length==0||chunk.Length>MaxAudioChunkBytes||(chunk.Length&1)!=0)
    throw new System.IO.InvalidDataException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','p','r','o','d','u','c','e','d',' ','a','n',' ','i','n','v','a','l','i','d',' ','a','u','d','i','o',' ','f','r','a','m','e','.'}));
   var writer=new System.IO.BinaryWriter(stream);
   writer.Write(MessageChunk);
   writer.Write(chunk.Length);
   writer.Write(chunk);
   writer.Flush();
  }
  public static void WriteEnd(Stream stream)
  {
   var writer=new System.IO.BinaryWriter(stream);
   writer.Write(MessageEnd);
   writer.Flush();
  }
  /// <summary>
  /// Writing an error must never throw. The worker may be reporting a failure on a pipe the parent
  /// has already closed. The message is cut to MaxErrorBytes so the reader's length check accepts
  /// it.
  /// </summary>
  public static void WriteError(Stream stream,MediaException error)
  {
   try
   {
    var encoding=System.Text.Encoding.UTF8;string message;
    if(error!=null) message=error.Message??string.Empty;
    else
     message=new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','t','e','r','m','i','n','a','t','e','d',' ','w','i','t','h','o','u','t',' ','a','n',' ','e','r','r','o','r',' ','m','e','s','s','a','g','e','.'});
    byte[]bytes=encoding.GetBytes(message);
    if(bytes.Length>MaxErrorBytes)
     Array.Resize(ref bytes,MaxErrorBytes);
    var writer=new System.IO.BinaryWriter(stream);
    writer.Write(MessageError);
    writer.Write((int)(error==null?RecordingState.Idle7:error.Error));
    writer.Write(error==null?0:error.NativeErrorCode);
    writer.Write(bytes.Length);
    writer.Write(bytes);
    writer.Flush();
   }
   catch
   {
   }
  }
  private static byte[]ReadExact(System.IO.BinaryReader reader,int count)
  {
   byte[]bytes=reader.ReadBytes(count);
   if(bytes.Length!=count)
    throw new System.IO.EndOfStreamException();
   return bytes;
  }
 }
}
