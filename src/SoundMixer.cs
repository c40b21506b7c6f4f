/*
 * Plays short stereo WAV clips through the Windows waveOut API at 48 kHz instead of through the
 * game's audio engine. When the game finishes loading, fixed WAV files are decoded into float
 * arrays, the device is opened with four native 2048-byte buffers, and a background thread refills
 * any buffer the device reports as done. Static entry points claim one of 24 voices under the
 * shared lock and set its gain from listener distance and per-clip boosts. The mixer thread sums
 * active voices into each buffer. Update samples the game's volume settings and clears game voices
 * outside a run or while paused, while preview voices go to a separate bus.
 */
using System; using System.IO; using System.Collections.Generic; using System.Globalization; using System.Runtime.InteropServices; using System.Threading;
using UnityEngine; using RoR2;
namespace BravaRio {
public sealed class OriginalSoundMixer : MonoBehaviour {
/// <summary>
/// A voice with null samples is a free slot. Plain voices advance the interleaved index position,
/// while engine voices use frame, a fractional frame index stepped by rate, which eases toward
/// targetRate.
/// </summary>
class Voice { public float[] samples; public int position; public float gain; public int owner; public bool loop, engine, preview; public double frame; public float rate = 1, targetRate = 1; }
readonly object sync=new object();
readonly Voice[] voices = new Voice[24];
/// <summary>
/// Indexed by event number in the order of the names read in Initialize; index 6 instead starts
/// every entry of rideLayers together.
/// </summary>
readonly float[][] clips = new float[10][];
float[][] rideLayers = new float[7][];
/// <summary>
/// renderedFrames grows by 512 stereo frames per mixed buffer. previewStartFrame stays -1 until the
/// mixer first meets a preview voice.
/// </summary>
long renderedFrames, previewStartFrame = -1;
[StructLayout(LayoutKind.Sequential,Pack=2)] struct Format { public ushort tag,channels; public uint rate,bytesPerSecond; public ushort align,bits,extra; }
/// <summary>
/// Mirrors WAVEHDR; bit 1 of flags is the done flag the mixer polls.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct Header { public IntPtr data; public uint length,recorded; public nuint user; public uint flags,loops; public IntPtr next; public nuint reserved; }
[DllImport("winmm.dll")] static extern uint waveOutOpen(out IntPtr h,uint d,ref Format f,IntPtr cb,IntPtr i,uint flags);
[DllImport("winmm.dll")] static extern uint waveOutPrepareHeader(IntPtr h,IntPtr p,uint n);
[DllImport("winmm.dll")] static extern uint waveOutWrite(IntPtr h,IntPtr p,uint n);
[DllImport("winmm.dll")] static extern uint waveOutReset(IntPtr h);
[DllImport("winmm.dll")] static extern uint waveOutUnprepareHeader(IntPtr h,IntPtr p,uint n);
[DllImport("winmm.dll")] static extern uint waveOutClose(IntPtr h);
[DllImport("winmm.dll")] static extern uint waveOutGetPosition(IntPtr h, ref AudioTime time, uint size);
/// <summary>
/// Mirrors MMTIME; type 1 is milliseconds, 2 is samples and 4 is bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size=12)] struct AudioTime { [FieldOffset(0)] public uint type; [FieldOffset(4)] public uint value; }
IntPtr device; uint size=(uint)Marshal.SizeOf(typeof(Header));
readonly IntPtr[] headers=new IntPtr[4], data=new IntPtr[4];
readonly bool[] prepared=new bool[4];
Thread worker; volatile bool stopping, ready; volatile float volume;
public static bool Ready { get { return instance && instance.ready; } }
float poll; int next; internal static int Starts,PeakVoices;
internal string failure;
public static int SubmittedAudioBuffers;
static OriginalSoundMixer instance;
static DisplayPose previewOwner; float[] previewClip; volatile float previewVolume;
/// <summary>
/// Full gain at 5 units or closer, falling linearly to zero at 80; for example 42.5 gives
/// (80-42.5)/75 = 0.5.
/// </summary>
public static float Attenuation(float distance){return Mathf.Clamp01((80f-distance)/75f);}
/// <summary>
/// Reads a static setting from AudioManager by reflection and parses its string as a 0–100
/// percentage clamped to 0–1. Any failure yields 0, which mutes the output.
/// </summary>
static float GameVolume(string field){try{object group=typeof(AudioManager).GetField(field,
 System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|
 System.Reflection.BindingFlags.NonPublic).GetValue(null);
float value;return float.TryParse((string)group.GetType().GetMethod("GetString").Invoke(group,null),
 NumberStyles.Float,CultureInfo.InvariantCulture,out value)
 ?Mathf.Clamp01(value/100f):0f;}catch{return 0f;}}
void Awake(){instance=this;RoR2Application.onLoad+=Initialize;}
void Initialize(){
 // The ready check stops a second load event from opening the device twice.
 if(Application.platform!=RuntimePlatform.WindowsPlayer||Application.isBatchMode||ready)return;
 try{string directory=Path.Combine(BravaRio.Plugin.Assets,"audio");
 string[] names={"kira-a.wav","kira-b.wav","evade.wav","spree-enter.wav","spree-fire.wav","bike-mount.wav","bike-ride.wav","spree-voice-ja.wav","bike-charge.wav","bike-impact.wav"};
 for(int i=0;i<names.Length;i++)clips[i]=Read(Path.Combine(directory,names[i]));
 for(int i=0;i<rideLayers.Length;i++)rideLayers[i]=Read(Path.Combine(directory,"bike-layer-"+i+".wav"));
 for(int i=0;i<voices.Length;i++)voices[i]=new Voice();
 // The preview clip is optional; a missing required clip throws to the outer catch instead.
 try{previewClip=Read(Path.Combine(directory,"display-enter.wav"));}
 catch(Exception x){Debug.Log("Obbevan display audio unavailable: "+x.Message);}
 // 48000 Hz × 2 channels × 2 bytes = 192000 bytes/s, and align 4 is one stereo frame.
 // uint.MaxValue selects the wave mapper. With flags 0 there is no callback, so completion is
 // found by polling.
 Format f=new Format{tag=1,channels=2,rate=48000,bytesPerSecond=192000,align=4,bits=16};
 Check(waveOutOpen(out device,uint.MaxValue,ref f,IntPtr.Zero,IntPtr.Zero,0));
 // Each buffer holds 512 stereo frames, about 10.7 ms, and must stay prepared until Close.
 for(int i=0;i<4;i++){data[i]=Marshal.AllocHGlobal(2048);headers[i]=Marshal.AllocHGlobal((int)size);
  Marshal.StructureToPtr(new Header{data=data[i],length=2048},headers[i],false);
  Check(waveOutPrepareHeader(device,headers[i],size));prepared[i]=true;}
 ready=true;worker=new Thread(Mix){IsBackground=true,Name="Obbevan weapon audio"};worker.Start();
 Debug.Log("Weapon PCM mixer ready: ten original event mixes, 24 voices");
}catch(Exception x){failure=x.Message;Debug.Log("Weapon audio fallback: "+failure);Close();}}
static void Check(uint result){if(result!=0)throw new IOException("waveOut error "+result);}
/// <summary>
/// Accepts only PCM stereo 48 kHz 16-bit and returns interleaved floats in [-1, 1). The size cap of
/// 1920000 bytes is 10 s, and size%4 demands whole frames.
/// </summary>
internal static float[] Read(string path){using(var stream=new BinaryReader(File.OpenRead(path))){
 if(new string(stream.ReadChars(4))!="RIFF")throw new InvalidDataException("RIFF");stream.ReadUInt32();
 if(new string(stream.ReadChars(4))!="WAVE")throw new InvalidDataException("WAVE");bool format=false;
 while(stream.BaseStream.Position+8<=stream.BaseStream.Length){
  string id=new string(stream.ReadChars(4));int size=stream.ReadInt32();long next=stream.BaseStream.Position+size;
  if(size<0||next>stream.BaseStream.Length)throw new InvalidDataException("chunk");
  // If a short-circuited read leaves fields unread, the jump to the chunk end below still keeps
  // parsing aligned.
  if(id=="fmt "){format=stream.ReadUInt16()==1&&stream.ReadUInt16()==2&&stream.ReadUInt32()==48000;stream.ReadUInt32();stream.ReadUInt16();format&=stream.ReadUInt16()==16;}
  else if(id=="data"){if(!format||size%4!=0||size>1920000)throw new InvalidDataException("48k stereo PCM16 <=10s required");
 float[] result=new float[size/2];
 for(int i=0;i<result.Length;i++)result[i]=stream.ReadInt16()/32768f;return result;}
  // Chunks are padded to an even length.
  stream.BaseStream.Position=next+(size&1);}
 throw new InvalidDataException("No samples");}}
public static bool Secondary(bool left,Vector3 position){return PlayClip(left?1:0,position,0,false,1.2f);}
public static bool Skill(int index,Vector3 position){return PlayClip(index,position,0,false,1);}
internal static bool Play(bool left,Vector3 position){return PlayClip(left?1:0,position,0,false,1);}
public static bool Bike(int index,Vector3 position,int owner,bool loop){return PlayClip(index,position,owner,loop,1);}
/// <summary>
/// Speed 8 maps to rate 1 and speed 23 or more to rate 2; for example speed 15.5 gives normalized
/// 0.5, sin(π/4) ≈ 0.707 and 2^0.707 ≈ 1.63.
/// </summary>
public static void UpdateBikeRate(int owner,float speed){
 if(!instance)return;float normalized=Mathf.Clamp01((speed-8f)/15f);
 float target=Mathf.Pow(2f,Mathf.Sin(normalized*Mathf.PI*.5f));
 lock(instance.sync)foreach(Voice voice in instance.voices)if(voice!=null&&voice.owner==owner&&voice.engine)
 voice.targetRate=target;}
public static bool HasOwner(int owner){
 if(!instance||!instance.ready)return false;
 lock(instance.sync)foreach(Voice voice in instance.voices)if(voice!=null&&voice.owner==owner&&voice.samples!=null)return true;
 return false;}
/// <summary>
/// Freed slots are skipped by the next buffer the mixer fills.
/// </summary>
public static void StopOwner(int owner){
 if(!instance)return;
 lock(instance.sync)foreach(Voice voice in instance.voices)if(voice!=null&&voice.owner==owner){voice.samples=null;voice.loop=false;}
}
/// <summary>
/// Must run under sync. The first pass takes a free slot starting at the rotating cursor, and the
/// second steals any non-looping voice. It returns null only when all 24 voices loop.
/// </summary>
Voice AllocateVoice(){
 for(int offset=0;offset<voices.Length;offset++){int index=(next+offset)%voices.Length;
 if(voices[index].samples==null){next=(index+1)%voices.Length;return voices[index];}}
 for(int offset=0;offset<voices.Length;offset++){int index=(next+offset)%voices.Length;
 if(!voices[index].loop){next=(index+1)%voices.Length;return voices[index];}}
 return null;}
static bool PlayClip(int index,Vector3 position,int owner=0,bool loop=false,float scale=1){
 // If neither an active listener nor a game camera exists, distance stays infinite, Attenuation
 // returns 0 and the call reports true without playing.
 if(!instance||!instance.ready||!Run.instance)return false;float distance=float.PositiveInfinity;
 foreach(AkAudioListener listener in FindObjectsOfType<AkAudioListener>())
 if(listener&&listener.isActiveAndEnabled)distance=Mathf.Min(distance,
 Vector3.Distance(position,listener.transform.position));
 if(float.IsPositiveInfinity(distance))foreach(Camera camera in Camera.allCameras)
  if(camera&&camera.isActiveAndEnabled&&camera.cameraType==CameraType.Game)distance=
   Mathf.Min(distance,Vector3.Distance(position,camera.transform.position));
 // Example: index 0 at distance 20 gives 1 × 0.6 × 0.8 = 0.48, and the default boost of 1.8 makes
 // 0.864.
 float gain=scale*(index==0||index==1?.6f:1)*Attenuation(distance);
 float boost=index==2?3:index==3?2.4f:index==4?2:index==6?.55f:index==7?1.9f:1.8f;
 float picked=gain*boost; if(picked<=0)return true;
 // Index 6 starts all seven ride layers as engine voices. When the pool runs out, only the layers
 // already claimed play.
 lock(instance.sync){for(int repeat=0;repeat<(index==6?instance.rideLayers.Length:1);repeat++){
  Voice voice=instance.AllocateVoice();
  if(voice==null)break;
 voice.samples=index==6?instance.rideLayers[repeat]:instance.clips[index];
 voice.position=0;voice.frame=0;voice.rate=voice.targetRate=1;
 voice.engine=index==6;voice.preview=false;voice.gain=picked;voice.owner=owner;voice.loop=loop;
 }
 // Starts and PeakVoices are counters only; mixing never reads them.
 int busy=0;foreach(Voice voice in instance.voices)if(voice.samples!=null)busy++;PeakVoices=Math.Max(PeakVoices,busy);Starts++;}return true;}
/// <summary>
/// Runs only outside a run, the reverse of PlayClip, and plays at fixed gain 1 on the preview bus.
/// </summary>
public static bool Preview(DisplayPose owner){if(!instance||!instance.ready||instance.previewClip==null||Run.instance)return false;
 lock(instance.sync){Voice voice=instance.AllocateVoice();if(voice==null)return false;previewOwner=owner;
  instance.previewStartFrame=-1;
  voice.samples=instance.previewClip;voice.position=0;voice.gain=1;voice.loop=false;
  voice.engine=false;voice.preview=true;voice.owner=owner.GetInstanceID();}return true;}
/// <summary>
/// Returns true with 0 until the mixer has stamped the start frame. Device position is converted to
/// frames, so bytes are divided by 4 and milliseconds multiplied by 48. Because rendering runs
/// ahead of playback, the difference can be negative and is clamped to 0.
/// </summary>
public static bool PreviewTime(DisplayPose owner,out float seconds){
 seconds=0;if(!instance||!instance.ready||previewOwner!=owner)return false;
 lock(instance.sync){if(instance.previewStartFrame<0)return true;
  AudioTime time=new AudioTime{type=2};if(waveOutGetPosition(instance.device,ref time,
  (uint)Marshal.SizeOf(typeof(AudioTime)))!=0)return false;
  double frame=time.type==2?time.value:time.type==4?time.value/4.0:
   time.type==1?time.value*48.0:-1;if(frame<0)return false;
  seconds=(float)Math.Max(0,(frame-instance.previewStartFrame)/48000.0);
 }return true;}
public static void StopPreview(DisplayPose owner){
 if(previewOwner!=owner)return;
 StopOwner(owner.GetInstanceID());previewOwner=null;}
/// <summary>
/// Unscaled time keeps the 0.05 s poll running while the game is paused.
/// </summary>
void Update(){poll-=Time.unscaledDeltaTime;if(poll>0)return;poll=.05f;
 bool playing=(Run.instance||(previewOwner&&previewOwner.isActiveAndEnabled))&&
  !PauseManager.PauseScreenIsOpen()&&!PauseManager.isPaused;
 previewVolume=playing?GameVolume("cvVolumeMaster")*GameVolume("cvVolumeSfx"):0;
 volume=playing?BravaRio.Plugin.OriginalSoundVolume.Value*
  BravaRio.Plugin.OriginalMixGain.Value*GameVolume("cvVolumeMaster")*
  GameVolume("cvVolumeSfx"):0;
 // Looping game voices are cleared too, so they do not resume after a pause.
 if(!playing)lock(sync)foreach(Voice voice in voices)if(voice!=null&&!voice.preview)voice.samples=null;}
void Mix(){float[] buffer=new float[1024],display=new float[1024];byte[] pcm=new byte[2048];bool[] submitted=new bool[4];
 try{while(!stopping){bool wrote=false;
 // A buffer is refilled if it was never submitted or the device has set its done flag.
 for(int i=0;i<4;i++)if(!submitted[i]||(((Header)Marshal.PtrToStructure(headers[i],typeof(Header))).flags&1)!=0){
  Array.Clear(buffer,0,buffer.Length);Array.Clear(display,0,display.Length);lock(sync){foreach(Voice voice in voices)if(voice.samples!=null){
      if(voice.preview&&previewStartFrame<0)previewStartFrame=renderedFrames;
      // Engine voices wrap modulo their length and never end on their own. They interpolate
      // linearly between neighbouring frames, and rate closes 0.014% of its gap to targetRate per
      // frame.
      if(voice.engine){int frames=voice.samples.Length/2;for(int frame=0;frame<buffer.Length;frame+=2){
       voice.rate+=(voice.targetRate-voice.rate)*.00014f;
       int first=(int)voice.frame,second=(first+1)%frames;float blend=(float)(voice.frame-first);
       for(int channel=0;channel<2;channel++)buffer[frame+channel]+=
        (voice.samples[first*2+channel]*(1-blend)+voice.samples[second*2+channel]*blend)*voice.gain;
       voice.frame=(voice.frame+voice.rate)%frames;}}else{for(int at=0;at<buffer.Length&&voice.samples!=null;){
      // Copies in runs so that a looping voice can wrap more than once inside one buffer.
      int count=Math.Min(buffer.Length-at,voice.samples.Length-voice.position);
      for(int n=0;n<count;n++)(voice.preview?display:buffer)[at+n]+=
       voice.samples[voice.position+n]*voice.gain;
      voice.position+=count;at+=count;
      if(voice.position>=voice.samples.Length){if(voice.loop)voice.position=0;else voice.samples=null;}}}}
  renderedFrames+=buffer.Length/2;}
  // Soft clip v/(1+0.35|v|) on the game bus; for example v = 1 becomes about 0.74. Preview audio
  // is added afterwards without it, and the sum is then hard-clamped.
  float gain=volume;for(int s=0;s<buffer.Length;s++){float v=buffer[s]*gain;v/=1+Math.Abs(v)*.35f;
   v+=display[s]*previewVolume;
   // Little-endian 16-bit output, low byte first.
   short sample=(short)(Math.Max(-1,Math.Min(1,v))*32767);pcm[s*2]=(byte)sample;pcm[s*2+1]=(byte)(sample>>8);}
  // SubmittedAudioBuffers counts only buffers with audible game content at nonzero volume.
  Marshal.Copy(pcm,0,data[i],pcm.Length);Check(waveOutWrite(device,headers[i],size));if(gain>0&&Array.Exists(buffer,x=>Math.Abs(x)>.0001f))Interlocked.Increment(ref SubmittedAudioBuffers);submitted[i]=wrote=true;
 }Thread.Sleep(wrote?2:4);}}catch(Exception x){failure=x.Message;ready=false;}}
/// <summary>
/// The worker is joined before the device is reset, so it cannot write to buffers as they are
/// freed.
/// </summary>
void Close(){ready=false;stopping=true;if(worker!=null)worker.Join();
 // Headers are unprepared before their memory is freed below.
 if(device!=IntPtr.Zero){waveOutReset(device);for(int i=0;i<4;i++)if(prepared[i]){waveOutUnprepareHeader(device,headers[i],size);prepared[i]=false;}waveOutClose(device);device=IntPtr.Zero;}
 for(int i=0;i<4;i++){if(headers[i]!=IntPtr.Zero)Marshal.FreeHGlobal(headers[i]);if(data[i]!=IntPtr.Zero)Marshal.FreeHGlobal(data[i]);headers[i]=data[i]=IntPtr.Zero;}}
void OnDestroy(){RoR2Application.onLoad-=Initialize;Close();if(instance==this)instance=null;}}}
