/*
 * Converts an Ogg Vorbis file named on the command line into a WAV file. Main initializes the
 * QVorbis module before Tool runs. Run reads the setup headers through a Checker, then builds a
 * Setup and a Decoder from them. It creates a WaveWriter with the stream's channel count and rate.
 * Each page's packets are decoded and written, and the last packet of the end-of-stream page is
 * cut to the granule position.
 */
using System;
using System.IO;

static class MainApp
{
	static void Main()
	{
		try
		{	QVorbis.Module.Initialize();
			using( Tool t = new Tool() )
				t.Run();
			Console.Error.WriteLine("DONE.");
		}
		catch(Exception e)
		{	Console.Error.WriteLine("Error: " + e);
		}
	}
}

class Tool : IDisposable
{
	#region var
	string _oggPath;
	string _wavPath;
	#endregion

	#region [public] Tool() : constructor
	public Tool()
	{	_oggPath = string.Empty;
		_wavPath = string.Empty;
	}
	#endregion

	#region [public] void Dispose()
	public void Dispose()
	{
	}
	#endregion

	#region [public] void Run()
	public void Run()
	{	if( CheckArgs() == false ) return;

		using( FileStream fs = File.OpenRead(_oggPath) )
		{	QOgg.Checker checker = new QOgg.Checker(fs);
			checker.ReadSetup();
			
			using( QVorbis.Setup setup = new QVorbis.Setup() )
			{	setup.Create(checker.Id, checker.Setup);

				using( QVorbis.Decoder decoder = new QVorbis.Decoder() )
				{	decoder.Create(setup, 65536);

					using( Audio.WaveWriter writer = new Audio.WaveWriter(
														setup.GetChannels(), 
														setup.GetSamplingRate()) )
					{	writer.Create(_wavPath);

						ulong totalLength = 0;
						while( checker.ReadPage() )
						{	byte[][] packets = checker.Packets;
							for( int i = 0 ; i < packets.Length ; i ++ )
							{	float[][] data = decoder.Decode(packets[i]);
								// A null result means the packet gave no samples, so it is
								// skipped.
								if( data != null )
								{	int length = data[0].Length;

									// On the last packet of the end-of-stream page, the granule
									// position is the stream's total sample count. For example,
									// with a granule of 1000 and 900 already written, only 100
									// frames are kept.
									if( (checker.Flags & QOgg.Header.HT_EOS) != 0 
										&& i == packets.Length - 1)
									{	length = (int)(checker.GranulePosition - totalLength);
									}

									writer.Write(data, length);

									totalLength += (ulong)length;
								}
							}
						}

						// Finish writes the real header over the placeholder; disposing the writer
						// without it would only close the file.
						writer.Finish();
					}
				}
			}
		}
	}
	#endregion

	#region [private] bool CheckArgs()
	private bool CheckArgs()
	{	string[] args = Environment.GetCommandLineArgs();
		// args[0] is the program itself, so exactly two user arguments are required.
		if( args.Length != 3 )
		{	Console.WriteLine("QDecoder [ogg File] [wave File]");
			return false;
		}
		_oggPath = args[1];
		_wavPath = args[2];
		return true;
	}
	#endregion
}
