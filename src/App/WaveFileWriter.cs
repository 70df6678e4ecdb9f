/*
 * Create decides whether a recording is written at all, builds a timestamped path and opens the
 * writer. Write appends raw sample bytes under a lock until a size cap or an error. Close, reached
 * from either of those or from Dispose, seeks back and fills in the header. Callers must handle a
 * null writer, which Create returns when writing is off or opening fails.
 */
using System;
using System.IO;
using System.Text;

namespace App {
	// Writes one debug session as a normal 16-bit mono PCM WAV at the current device sample rate.
	internal sealed class WaveFileWriter : IDisposable {
		/// <summary>
		/// 2147483603 is int.MaxValue minus the 44 header bytes, so the largest size field, data
		/// length plus 36, still fits in an int.
		/// </summary>
		const int HeaderSize = 44; const long MaxDataLength = 2147483603; readonly object syncRoot=new object();
		readonly FileStream stream;
		readonly int sampleRate;
		long dataLength;
		bool disposed; bool closed;
		public string Path { get; private set; }
		public bool Retained { get; private set; }
		/// <summary>
		/// A zeroed header is reserved first so samples start at byte 44; WriteHeader overwrites it
		/// on close.
		/// </summary>
		WaveFileWriter(string path, int sampleRate, bool retained){Path=path;Retained=retained;this.sampleRate=sampleRate;stream=new FileStream(path,FileMode.Create,FileAccess.ReadWrite,FileShare.Read);stream.Write(new byte[HeaderSize],0,HeaderSize);}
		/// <summary>
		/// Retention follows AudioArchive.Enabled. Returns null when no file should be written.
		/// </summary>
		public static WaveFileWriter Create(string name, int sampleRate) { return Create(name, sampleRate, AudioArchive.Enabled); }
		public static WaveFileWriter Create(string name, int sampleRate, bool retained) {
			// A fixed value in one environment variable forces writing even when retention is off;
			// the file then goes to the debug session folder instead of the recording folder.
			bool forced=string.Equals(System.Environment.GetEnvironmentVariable(Strings.StringTable.GetString529()),Strings.StringTable.GetString530(),StringComparison.Ordinal);
			if(!retained && !forced)return null;
			try{string safeName=(name??Strings.StringTable.GetString531()).Replace(Strings.StringTable.GetString61(),Strings.StringTable.GetString47()).Replace(Strings.StringTable.GetString532(),Strings.StringTable.GetString47()),filePath;var now=DateTime.Now;filePath=System.IO.Path.Combine(retained?AppDataPaths.RecordingDirectory:AppDataPaths.DebugSessionDirectory,now.ToString(Strings.StringTable.GetString533())+Strings.StringTable.GetString47()+safeName+Strings.StringTable.GetString534());var writer=new WaveFileWriter(filePath,sampleRate,retained);Logger.WriteLog(Strings.StringTable.GetString535()+filePath+Strings.StringTable.GetString536()+sampleRate);return writer;}catch(Exception ex){Logger.WriteLog(Strings.StringTable.GetString537()+ex.Message.Replace(Strings.StringTable.GetString55(),Strings.StringTable.GetString538())+Strings.StringTable.GetString55());return null;}
		}
		public void Write(byte[] data) {
			if(data==null||data.Length==0)return;
			// When a chunk would pass the cap, only the remaining even number of bytes is written
			// so no 16-bit sample is split: with 5 bytes left and 8 given, 4 are written. The file
			// is then closed, and later writes are ignored.
			lock(syncRoot){if(disposed||closed)return;int count=data.Length;long remaining=MaxDataLength-dataLength;if(count>remaining)count=(int)remaining&~1;try{if(count>0){stream.Write(data,0,count);dataLength+=count;}if(count<data.Length){Close();Logger.WriteLog(Strings.StringTable.GetString539()+Path+Strings.StringTable.GetString55());}}catch(Exception ex){Close();Logger.WriteLog(Strings.StringTable.GetString540()+ex.Message.Replace(Strings.StringTable.GetString55(),Strings.StringTable.GetString538())+Strings.StringTable.GetString55());}}
		}
		public void Dispose(){lock(syncRoot){if(disposed)return;disposed=true;Close();}Logger.WriteLog(Strings.StringTable.GetString541()+Path+Strings.StringTable.GetString542()+dataLength);}
		void Close() {
			if(closed)return;closed=true;
			// Header errors are swallowed so the stream is still disposed.
			try{WriteHeader();}catch{}finally{try{stream.Dispose();}catch{}}
		}
		void WriteHeader() {
			int length = dataLength>MaxDataLength ? (int)MaxDataLength : (int)dataLength;
			stream.Position = 0;
			using (var writer = new BinaryWriter(stream, Encoding.ASCII, true)) {
				writer.Write(Encoding.ASCII.GetBytes(Strings.StringTable.GetString543()));
				writer.Write(length + 36);
				writer.Write(Encoding.ASCII.GetBytes(Strings.StringTable.GetString544()));
				writer.Write(Encoding.ASCII.GetBytes(Strings.StringTable.GetString545()));
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)1);
				writer.Write(sampleRate);
				// Byte rate for mono 16-bit audio is two bytes per sample, so 16000 Hz gives
				// 32000; the block align below is 2.
				writer.Write(sampleRate*2);
				writer.Write((short)2);
				writer.Write((short)16);
				writer.Write(Encoding.ASCII.GetBytes(Strings.StringTable.GetString546()));
				writer.Write(length);
			}
		}
	}
}
