/*
 * Streams decoded audio from a media file by running a separate worker process, sending it the
 * resolved source path on standard input and reading length-prefixed binary messages from its
 * standard output. OpenWith checks its arguments, starts the process, writes the request once,
 * closes input and reads a format header before it hands back the reader. Callers then call
 * ReadChunk until it returns null. Each blocking write or read goes through RunWithTimeout, which
 * kills the worker on timeout or cancellation so the blocked call fails. The process, its pipes,
 * the position and the end flag are shared under one lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using App;
using App.Licensing;
using Dictation;
using Dictation2;

namespace Dictation2{
 /// <summary>
 /// Holds one worker process per instance. StopGracefully and KillProcess detach the process and
 /// pipes under the lock, so only the first caller to detach them closes them.
 /// </summary>
 internal sealed class PcmMediaReader:AudioSource,IDisposable{
  internal const int DefaultTimeoutMs = 30000;
  internal const int DefaultIoTimeoutMs = 30000;
  private const int ProcessExitWaitMs = 5000;
  private readonly object sync=new object();
  private readonly string sourcePath;
  /// <summary>
  /// Per-read limit used by ReadChunk after opening. The startup steps use their own timeout,
  /// passed in separately.
  /// </summary>
  private readonly System.Int32 ioTimeoutMs;
  /// <summary>
  /// Set by StartProcess and nulled by DetachProcess; input is also nulled once the source path has
  /// been written.
  /// </summary>
  private System.Diagnostics.Process process;
  private System.IO.TextWriter input;
  private System.IO.Stream output;
  private AudioFileInfo info;
  /// <summary>
  /// Grows from payload byte counts in ReadChunk and is raised to the duration when the end message
  /// arrives.
  /// </summary>
  private long positionTicks;
  private bool endOfStream;
  private bool disposed;
  private PcmMediaReader(string path,int timeoutMs){
   sourcePath=path;
   ioTimeoutMs=timeoutMs;
  }
  /// <summary>
  /// Uses the running executable as the worker host, with the default timeouts and no start
  /// callback.
  /// </summary>
  public static PcmMediaReader Open(string path,System.Threading.CancellationToken cancellationToken){
   return OpenWith(path,cancellationToken,System.Windows.Forms.Application.ExecutablePath,new string(new char[]{'-','-','t','a','l','k','y','t','e','x','t','-','m','e','d','i','a','-','f','o','u','n','d','a','t','i','o','n','-','w','o','r','k','e','r'}),DefaultTimeoutMs,DefaultIoTimeoutMs,null);
  }
  /// <summary>
  /// Steps must run in this order: the path is written only after the process exists, and the
  /// header is read only after the request is closed. onStarted receives the worker's process id,
  /// before any I/O.
  /// </summary>
  internal static PcmMediaReader OpenWith(string path,System.Threading.CancellationToken cancellationToken,string executablePath,string arguments,System.Int32 startupTimeoutMs,System.Int32 decodeTimeoutMs,System.Action<System.Int32> onStarted){
   cancellationToken.ThrowIfCancellationRequested();
   string resolvedPath=ResolveSourcePath(path);
   if(string.IsNullOrWhiteSpace(executablePath))
    throw new ArgumentException(new string(new char[]{'W','o','r','k','e','r',' ','p','a','t','h',' ','m','u','s','t',' ','b','e',' ','n','o','n','-','e','m','p','t','y','.'}),new string(new char[]{'e','x','e','c','u','t','a','b','l','e','P','a','t','h'}));
   string workerPath=System.IO.Path.GetFullPath(executablePath);
   if(!System.IO.File.Exists(workerPath))
    throw new FileNotFoundException(new string(new char[]{'M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','h','o','s','t',' ','w','a','s',' ','n','o','t',' ','f','o','u','n','d','.'}),workerPath);
   ValidateTimeout(startupTimeoutMs,new string(new char[]{'S','t','a','r','t','u','p',' ','t','i','m','e','o','u','t'}));
   ValidateTimeout(decodeTimeoutMs,new string(new char[]{'D','e','c','o','d','e',' ','t','i','m','e','o','u','t'}));
   PcmMediaReader 
   reader=new PcmMediaReader(resolvedPath,decodeTimeoutMs);
   // Any failure, including cancellation, disposes the reader, which kills a worker that has
   // already started before the exception propagates.
   try{
    reader.StartProcess(workerPath,arguments,onStarted);
    reader.WriteSourcePath(cancellationToken,startupTimeoutMs);
    reader.ReadHeader(cancellationToken,startupTimeoutMs);
    // A token cancelled during the last header read still yields cancellation instead of a usable
    // reader.
    cancellationToken.ThrowIfCancellationRequested();
    return reader;
   }
   catch{
    reader.Dispose();
    throw;
   }
  }
  public AudioFileInfo Info{get{return info;}}
  public string SourcePath{get{return sourcePath;}}
  public TimeSpan?Duration{get{return info.Duration;}}
  public TimeSpan Position{
   get{
    lock(sync)
     return new TimeSpan(positionTicks);
   }
  }
  /// <summary>
  /// With a 10 s duration and 2.5 s decoded, this gives floor(25.0) = 25. It stays at 99 or below
  /// until the end message sets endOfStream, and it is 0 when the duration is unknown or not
  /// positive.
  /// </summary>
  public Int32 ProgressPercent{
   get{
    lock(sync){
     if(endOfStream)
      return 100;
     if(!info.Duration.HasValue||info.Duration.Value.Ticks<=0L)
      return 0;
     double percent=positionTicks*100d/info.Duration.Value.Ticks;
     return Math.Max(0,Math.Min(99,(int)Math.Floor(percent)));
    }
   }
  }
  /// <summary>
  /// The output format is fixed at 16 kHz mono 16-bit, which is 32000 bytes per second. That is the
  /// divisor used in ReadChunk.
  /// </summary>
  public Int32 SampleRate{get{return 16000;}}
  public Int32 ChannelCount{get{return 1;}}
  public Int32 BitsPerSample{get{return 16;}}
  public bool EndOfStream{
   get{
    lock(sync)
     return endOfStream;
   }
  }
  /// <summary>
  /// Each call reads one Int32 message type. A chunk message is followed by a length and that many
  /// payload bytes. The end and error messages end the stream. The lock is released before reading,
  /// so Dispose on another thread can kill the worker and make a pending read fail.
  /// </summary>
  public byte[]ReadChunk(CancellationToken cancellationToken){
   cancellationToken.ThrowIfCancellationRequested();
   lock(sync){
    ThrowIfDisposed();
    if(endOfStream)
     return null;
   }
   int message=ReadInt32(cancellationToken,ioTimeoutMs,new string(new char[]{'W','a','i','t','i','n','g',' ','f','o','r',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r','.'}));
   if(message==WorkerProtocol.MessageChunk){
    int length=ReadInt32(cancellationToken,ioTimeoutMs,new string(new char[]{'R','e','a','d','i','n','g',' ','d','e','c','o','d','e','d',' ','a','u','d','i','o',' ','f','r','a','m','e','.'}));
    // The payload must be positive, within the protocol maximum and even, because each 16-bit
    // sample takes two bytes. Any other length leaves the stream unreadable, so the worker is
    // killed.
    if(length<=0||length>WorkerProtocol.MaxAudioChunkBytes||(length&1)!=0){
     KillProcess();
     throw CreateProtocolError(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','p','r','o','d','u','c','e','d',' ','a','n',' ','i','n','v','a','l','i','d',' ','a','u','d','i','o',' ','p','a','y','l','o','a','d','.'}));
    }
    byte[]chunk=ReadExact(length,cancellationToken,ioTimeoutMs,new string(new char[]{'R','e','a','d','i','n','g',' ','d','e','c','o','d','e','d',' ','a','u','d','i','o',' ','f','r','a','m','e','.'}));
    lock(sync){
     // A 3200-byte chunk gives 3200 × 10,000,000 / 32000 = 1,000,000 ticks, which is 0.1 s.
     long elapsed=(chunk.LongLength*10000000L)/32000L;
     positionTicks=Math.Min(TimeSpan.MaxValue.Ticks,positionTicks+elapsed);
    }
    return chunk;
   }
   if(message==WorkerProtocol.MessageEnd){
    lock(sync){
     endOfStream=true;
     // Position then reports at least the full duration, even if the summed chunks fall short of
     // it.
     if(info.Duration.HasValue)
      positionTicks=Math.Max(positionTicks,info.Duration.Value.Ticks);
    }
    // Unlike the failure paths, this lets the worker exit on its own before it is forced.
    StopGracefully();
    return null;
   }
   if(message==WorkerProtocol.MessageError){
    // The error payload is read before the kill, because killing closes the output stream it comes
    // from.
    MediaException error=ReadError(cancellationToken,ioTimeoutMs,new string(new char[]{'R','e','a','d','i','n','g',' ','a','u','d','i','o',' ','p','a','y','l','o','a','d','.'}));
    KillProcess();
    throw error;
   }
   KillProcess();
   throw CreateProtocolError(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','r','e','t','u','r','n','e','d',' ','a','n',' ','u','n','k','n','o','w','n',' ','r','e','s','p','o','n','s','e',' ','m','e','s','s','a','g','e','.'}));
  }
  /// <summary>
  /// Repeat calls return at once. After the flag is set, GetInput and GetOutput throw
  /// ObjectDisposedException.
  /// </summary>
  public void Dispose(){
   lock(sync){if(disposed)return;disposed=true;}
   KillProcess();
  }
  private void StartProcess(string executablePath,string arguments,System.Action<System.Int32> onStarted){
   System.Diagnostics.ProcessStartInfo startInfo=new System.Diagnostics.ProcessStartInfo();
   startInfo.FileName=executablePath;
   // Blank arguments fall back to the default worker switch. The working directory is the
   // executable's folder.
   startInfo.Arguments=string.IsNullOrWhiteSpace(arguments)?new string(new char[]{'-','-','t','a','l','k','y','t','e','x','t','-','m','e','d','i','a','-','f','o','u','n','d','a','t','i','o','n','-','w','o','r','k','e','r'}):arguments.Trim();
   startInfo.WorkingDirectory=System.IO.Path.GetDirectoryName(executablePath);
   startInfo.UseShellExecute=false;
   startInfo.CreateNoWindow=true;
   startInfo.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden;
   // Only stdin and stdout are redirected, and stdout is read as raw bytes through BaseStream.
   startInfo.RedirectStandardInput=true;
   startInfo.RedirectStandardOutput=true;
   var worker=new System.Diagnostics.Process();
   worker.StartInfo=startInfo;
   if(!worker.Start()){
    worker.Dispose();
    throw new System.InvalidOperationException(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','h','o','s','t',' ','p','r','o','c','e','s','s',' ','c','o','u','l','d',' ','n','o','t',' ','b','e',' ','s','t','a','r','t','e','d','.'}));
   }
   // The three fields are assigned together under the lock, so a concurrent detach sees either
   // none of them or all of them.
   lock(sync){
    process=worker;
    input=worker.StandardInput;
    output=worker.StandardOutput.BaseStream;
   }
   if(onStarted!=null)onStarted(worker.Id);
  }
  /// <summary>
  /// The request is sent as one line. Closing the writer afterwards signals end of input to the
  /// worker.
  /// </summary>
  private void WriteSourcePath(CancellationToken cancellationToken,System.Int32 timeoutMs){
   string request=WorkerProtocol.EncodeRequest(sourcePath);
   var writer=GetInput();
   RunWithTimeout(new System.Action(delegate{writer.WriteLine(request);writer.Flush();}),cancellationToken,timeoutMs,new string(new char[]{'W','r','i','t','i','n','g',' ','t','h','e',' ','c','a','n','o','n','i','c','a','l',' ','s','o','u','r','c','e',' ','p','a','t','h','.'}));
   try{writer.Close();}catch{}
   // Clears the field only if no detach has already replaced it.
   lock(sync){if(ReferenceEquals(input,writer))input=null;}
  }
  /// <summary>
  /// Accepts either a header message or an error message, which it throws. The header holds Int64
  /// file size, Int64 duration ticks (-1 when unknown), a 16-byte subtype GUID, and Int32 sample
  /// rate, channel count and bits per sample.
  /// </summary>
  private void ReadHeader(CancellationToken cancellationToken,int timeoutMs)
  {
   int message=this.ReadInt32(cancellationToken,timeoutMs,new string(new char[]{'W','r','i','t','i','n','g',' ','t','h','e',' ','c','a','n','o','n','i','c','a','l',' ','s','o','u','r','c','e',' ','p','a','t','h','.'}));
   if(message==WorkerProtocol.MessageError)
    throw this.ReadError(cancellationToken,timeoutMs,new string(new char[]{'W','r','i','t','i','n','g',' ','t','h','e',' ','c','a','n','o','n','i','c','a','l',' ','s','o','u','r','c','e',' ','p','a','t','h','.'}));
   if(message!=WorkerProtocol.MessageHeader)
    throw CreateProtocolError(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','d','i','d',' ','n','o','t',' ','p','r','o','d','u','c','e',' ','a',' ','v','a','l','i','d',' ','f','o','r','m','a','t',' ','s','u','m','m','a','r','y','.'}));
   var header=ReadExact(WorkerProtocol.HeaderBytes,cancellationToken,timeoutMs,new string(new char[]{'W','r','i','t','i','n','g',' ','t','h','e',' ','c','a','n','o','n','i','c','a','l',' ','s','o','u','r','c','e',' ','p','a','t','h','.'}));
   using(var stream=new System.IO.MemoryStream(header))
   {
    using(var headerReader=new System.IO.BinaryReader(stream))
    {
     long fileSize=headerReader.ReadInt64();
     long durationTicks=headerReader.ReadInt64();
     var subtype=headerReader.ReadBytes(16);
     int nativeSampleRate=headerReader.ReadInt32();
     int nativeChannelCount=headerReader.ReadInt32();
     int nativeBitsPerSample=headerReader.ReadInt32();
     // Negative values are rejected, except -1 for the duration, which becomes a null Duration
     // below.
     if(subtype.Length!=16||fileSize<0||durationTicks<-1||nativeSampleRate<0||nativeChannelCount<0||nativeBitsPerSample<0)
      throw CreateProtocolError(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','p','r','o','d','u','c','e','d',' ','a','n',' ','i','n','v','a','l','i','d',' ','a','u','d','i','o',' ','f','o','r','m','a','t','.'}));
     info=new AudioFileInfo(sourcePath,fileSize,durationTicks>=0?(TimeSpan?)TimeSpan.FromTicks(durationTicks):null,new Guid(subtype),nativeSampleRate,nativeChannelCount,nativeBitsPerSample);
    }
   }
  }
  /// <summary>
  /// Decodes with BitConverter in the machine's byte order.
  /// </summary>
  private int ReadInt32(CancellationToken cancellationToken,int timeoutMs,string stage){byte[]bytes=this.ReadExact(4,cancellationToken,timeoutMs,stage);return BitConverter.ToInt32(bytes,0);}
  /// <summary>
  /// Loops because Read can return fewer bytes than asked for. A return of 0 means the worker
  /// closed its output, which becomes a worker failure carrying its exit code if known. The whole
  /// loop runs under a single timeout.
  /// </summary>
  private byte[]ReadExact(int count,CancellationToken cancellationToken,int timeoutMs,string stage){Stream stream=GetOutput();byte[]buffer=new byte[count];this.RunWithTimeout(new System.Action(delegate{int offset=0;while(offset<buffer.Length){int read=stream.Read(buffer,offset,buffer.Length-offset);if(read<=0)throw this.CreateWorkerFailure(stage);offset+=read;}}),cancellationToken,timeoutMs,stage);return buffer;}
  /// <summary>
  /// The fixed 12-byte prefix holds kind, native code and message length. Kind must lie in 0 to 7
  /// before it is cast to RecordingState. A zero length gives an empty message without a further
  /// read.
  /// </summary>
  private MediaException ReadError(CancellationToken cancellationToken,int timeoutMs,string stage){
   byte[]bytes = this.ReadExact(12,cancellationToken,timeoutMs,stage);
   int kind = System.BitConverter.ToInt32(bytes,0);
   int nativeCode= BitConverter.ToInt32(bytes,4) ;
   int length = System.BitConverter.ToInt32(bytes,8);
   if(kind<0||kind>7||length<0||length>WorkerProtocol.MaxErrorBytes)
    throw CreateProtocolError(new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','p','r','o','d','u','c','e','d',' ','a','n',' ','i','n','v','a','l','i','d',' ','e','r','r','o','r',' ','m','e','s','s','a','g','e','.'}));
   string message=length==0?string.Empty:System.Text.Encoding.UTF8.GetString(this.ReadExact(length,cancellationToken,timeoutMs,stage));
   return new MediaException((RecordingState)kind,message,nativeCode);
  }
  /// <summary>
  /// State is 0 while running, 1 once cancelled and 2 once timed out. CompareExchange lets only the
  /// first of the timer and the cancellation callback record an outcome and kill the worker.
  /// Killing closes the pipes, which unblocks the action. Its resulting exception is then replaced
  /// by a cancellation or timeout exception.
  /// </summary>
  private void RunWithTimeout(Action action,System.Threading.CancellationToken cancellationToken,int timeoutMs,string stage){
   cancellationToken.ThrowIfCancellationRequested();
   int state=0;
   var timer=new System.Threading.Timer(delegate{if(System.Threading.Interlocked.CompareExchange(ref state,2,0)==0)this.KillProcess();},null,timeoutMs,System.Threading.Timeout.Infinite);
   var registration=cancellationToken.Register(delegate{if(System.Threading.Interlocked.CompareExchange(ref state,1,0)==0)this.KillProcess();});
   Exception failure=null;
   try{action();}catch(Exception error){failure=error;}
   finally{
    // Waits up to 6 s for a running timer callback to finish, so it cannot kill the worker after
    // this method has returned.
    using(var disposed=new System.Threading.ManualResetEvent(false)){
     if(timer.Dispose(disposed))
      disposed.WaitOne(6000);
    }
    registration.Dispose();
   }
   // Read only after the timer and registration are gone, so the outcome can no longer change.
   int outcome=System.Threading.Interlocked.CompareExchange(ref state,0,0);
   // Cancellation is checked first and wins even when the action itself completed.
   if(outcome==1||cancellationToken.IsCancellationRequested)
    throw new System.OperationCanceledException(cancellationToken);
   if(outcome==2)
    throw new StageTimeoutException(stage,timeoutMs);
   if(failure!=null)
    throw failure;
  }
  /// <summary>
  /// Throws if the reader is disposed, or if the writer was already closed or detached.
  /// </summary>
  private TextWriter GetInput()
{
   lock(this.sync) { this.ThrowIfDisposed(); if(this.input == null)
    throw this.CreateWorkerFailure(new string(new char[]{'W','r','i','t','i','n','g',' ','t','h','e',' ','c','a','n','o','n','i','c','a','l',' ','s','o','u','r','c','e',' ','p','a','t','h','.'}));
    return this.input; }
  }
  private Stream GetOutput()
  {
   lock(this.sync) { this.ThrowIfDisposed(); if(this.output == null)
    throw this.CreateWorkerFailure(new string(new char[]{'W','a','i','t','i','n','g',' ','f','o','r',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r','.'}));
    return this.output; }
  }
  /// <summary>
  /// Stdin is closed first. The worker then gets 5 s to exit, is killed if still running, and gets
  /// another 5 s. Errors along the way are ignored.
  /// </summary>
  private void StopGracefully(){Process worker;TextWriter writer;Stream stream;DetachProcess(out worker,out writer,out stream);
   CloseQuietly(writer);
   if(worker!=null)
   { try{
     if(!worker.WaitForExit(ProcessExitWaitMs)&&!worker.HasExited){worker.Kill();worker.WaitForExit(ProcessExitWaitMs);}
    }
    catch{}
   }
   CloseQuietly(stream);CloseQuietly(worker);
  }
  /// <summary>
  /// May run on timer or cancellation threads at the same time as other calls. Detaching first
  /// means only one caller closes the handles.
  /// </summary>
  private void KillProcess(){Process worker;TextWriter writer;Stream stream;
   this.DetachProcess(out worker,out writer,out stream);
   if(worker!=null)
   {
    try{if(!worker.HasExited)worker.Kill();}catch{}
    try{worker.WaitForExit(ProcessExitWaitMs);}catch{}
   }
   CloseQuietly(writer);CloseQuietly(stream);CloseQuietly(worker);
  }
  private void DetachProcess(out Process worker,out TextWriter writer,out Stream stream)
  {
   lock(this.sync)
   {worker=process;writer=input;stream=output;process=null;input=null;output=null;}
  }
  private static void CloseQuietly(Stream stream)
  {if(stream!=null)try{stream.Close();}catch{}}
  private static void CloseQuietly(System.IO.TextWriter writer){if(writer!=null)try{writer.Close();}catch{}}
  private static void CloseQuietly(Process worker){if(worker!=null)try{worker.Dispose();}catch{}}
  /// <summary>
  /// A null or blank path throws an argument exception. A missing file throws a MediaException.
  /// Otherwise the full path is returned.
  /// </summary>
  private static string ResolveSourcePath(string path)
  {
   if(path==null)throw new ArgumentNullException("sourcePath");
   if(string.IsNullOrWhiteSpace(path))throw new ArgumentException(new string(new char[]{'T','h','e',' ','s','o','u','r','c','e',' ','p','a','t','h',' ','i','s',' ','e','m','p','t','y','.'}),"sourcePath");
   string fullPath=System.IO.Path.GetFullPath(path);
   if(!System.IO.File.Exists(fullPath))throw new MediaException(RecordingState.Idle1,new string(new char[]{'S','o','u','r','c','e',' ','m','e','d','i','a',' ','f','i','l','e',' ','w','a','s',' ','n','o','t',' ','f','o','u','n','d','.'}),0);
   return fullPath;
  }
  /// <summary>
  /// Allowed range is 1 to 600000 ms, that is up to ten minutes.
  /// </summary>
  private static void ValidateTimeout(int timeoutMs,string name){if(timeoutMs<=0||timeoutMs>600000)throw new ArgumentOutOfRangeException(name);}
  private static MediaException CreateProtocolError(string message){return new MediaException(RecordingState.Idle7,message,0);}
  /// <summary>
  /// Appends the exit code when the worker has already exited. The path-writing stage text maps to
  /// Idle2, and every other stage maps to Idle7.
  /// </summary>
  private MediaException CreateWorkerFailure(string stage)
  {
   string exitInfo=string.Empty;Process worker;
   lock(sync)
    worker=process;
   if(worker!=null)
   {try{if(worker.HasExited)exitInfo=(new string(new char[]{' ','t','h','e',' ','w','o','r','k','e','r',' ','e','x','i','t','e','d',' ','w','i','t','h',' '})+worker.ExitCode+(new string(new char[]{'.'}))); }
    catch{}}
   return new MediaException(stage==new string(new char[]{'W','r','i','t','i','n','g',' ','t','h','e',' ','c','a','n','o','n','i','c','a','l',' ','s','o','u','r','c','e',' ','p','a','t','h','.'}) ? RecordingState.Idle2:RecordingState.Idle7,new string(new char[]{'T','h','e',' ','M','e','d','i','a',' ','F','o','u','n','d','a','t','i','o','n',' ','w','o','r','k','e','r',' ','f','a','i','l','e','d',' ','t','o',' ','c','o','m','p','l','e','t','e',' ','t','h','e',' '})+stage+exitInfo+(new string(new char[]{'.'})),0);
  }
  /// <summary>
  /// Callers hold the lock, so the flag is read consistently with Dispose.
  /// </summary>
  private void ThrowIfDisposed()
  {
   if(disposed)
    throw new System.ObjectDisposedException(new string(new char[]{'C','o','m','p','r','e','s','s','e','d','S','p','e','e','c','h','A','u','d','i','o','F','r','a','m','e','R','e','a','d','e','r'}));
  }
 }
}
