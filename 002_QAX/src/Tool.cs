/*
 * Command-line driver. ParseArgs reads options from the process command line. By default, every
 * .ogg file and then every .tta file in the source folder, plus each OVK entry when -ovk is given,
 * goes into one QAX output using a tab-separated property file. With -qas, each source file
 * instead becomes its own .qas file in the working directory. The source folder defaults to the
 * working directory.
 */
using System;
using System.IO;

using QOgg;
using QAX;
using VA;

public class Tool : IDisposable
{
    private string _output;
    private string _property;
    private string _source;
    private string _ovkPath;
    /// <summary>
    /// True for the single-archive mode. -qas switches it off.
    /// </summary>
    private bool _qax;

    //----
    public Tool()
	{
        _output = string.Empty;
        _property = string.Empty;
        _source = string.Empty;
        _ovkPath = string.Empty;
        _qax = true;
	}

    public void Dispose()
    {
    }

    public void Run()
    {
        if (!ParseArgs())
        {
            // Printed when the single-archive mode has no output name.
            Console.WriteLine("QAXMaker Version 0.9.0 (Vorbis+TTA)");
            Console.WriteLine("Usage:");
            Console.WriteLine("QAXMaker [Output File]");
            Console.WriteLine(" -p [Property File]");
            Console.WriteLine(" -s [Source Folder]");
            Console.WriteLine();
            Console.WriteLine("QAXMaker -qas [Source Folder]");
            return;
        }
        DoProcess();
    }

    private bool ParseArgs()
    {
        string[] args = Environment.GetCommandLineArgs();

        bool mark_prop = false;
        bool mark_source = false;
        bool mark_ovk = false;
        bool mark_qas = false;
        // Index 0 is the program itself. A flag sets a mark so the next argument becomes its
        // value. Any other argument becomes the output name, and the last one wins. For example,
        // out.qax -p props.txt -s snd sets the output, the property file and the source.
        for (int i = 1; i < args.Length; i++)
        {
            string s = args[i];
            if (mark_prop)
            {
                _property = s;
                mark_prop = false;
            }
            else if (mark_source)
            {
                _source = s;
                mark_source = false;
            }
            else if (mark_ovk)
            {
                _ovkPath = s;
                mark_ovk = false;
            }
            else if (mark_qas)
            {
                // -qas writes the same _source as -s, so whichever comes later wins.
                _source = s;
                mark_qas = false;
            }
            else if (s == "-p" || s == "/p")
            {
                mark_prop = true;
            }
            else if (s == "-s" || s == "/s")
            {
                mark_source = true;
            }
            else if (s == "-ovk" || s == "/ovk")
            {
                mark_ovk = true;
            }
            else if (s == "-qas" || s == "/qas")
            {
                mark_qas = true;
                _qax = false;
            }
            else
            {
                _output = s;
            }
        }

        // The -qas mode needs no output name, since each .qas file is named after its source.
        if (_qax && _output == string.Empty) return false;
        return true;
    }

    private void DoProcess()
    {
        if (_source == string.Empty)
        {
            _source = Directory.GetCurrentDirectory();
        }
        if (_qax)
        {
            DoProcessQAX();
        }
        else
        {
            DoProcessQAS();
        }
    }

    private void DoProcessQAX()
    {
        QAX.PropertyBag pb = new PropertyBag();
        if (_property != string.Empty)
        {
            using (StreamReader sr = File.OpenText(_property))
            {
                pb.Read(sr, _property);
            }
        }

        // Output Contents
        using (FileStream fs = File.Create(_output))
        {
            QAXWriter w = new QAXWriter(fs);
            // The order set here is: property bag, Prepare, all contents, then Finish.
            w.SetupPropertyBag(pb);
            w.Prepare();
            AddVorbis(w);
            AddTTA(w);
            if (_ovkPath != string.Empty)
            {
                AddOvkFile(w);
            }
            w.Finish();
        }
    }

    private void AddVorbis(QAXWriter qw)
    {
        string[] files = Directory.GetFiles(_source, "*.ogg");
        foreach (string s in files)
        {
            string filename = Path.GetFileName(s);
            // The content name is the file name without its extension, so a.ogg and a.tta both get
            // the name a.
            string name = Path.GetFileNameWithoutExtension(s);
            Console.WriteLine(filename);
            using (FileStream fs = File.OpenRead(s))
            {
                qw.AddVorbisContent(name, fs);
            }
        }
    }

    private void AddTTA(QAXWriter qw)
    {
        string[] files = Directory.GetFiles(_source, "*.tta");
        foreach (string s in files)
        {
            string filename = Path.GetFileName(s);
            string name = Path.GetFileNameWithoutExtension(s);
            Console.WriteLine(filename);
            using (FileStream fs = File.OpenRead(s))
            {
                qw.AddTTAContent(name, fs);
            }
        }
    }

    private void AddOvkFile(QAXWriter qw)
    {
        using (FileStream fs = File.OpenRead(_ovkPath))
        {
            // OVK entries are named by their sequence number and passed on as in-memory streams.
            OVKReader reader = new OVKReader(fs);
            reader.ReadHeader();
            int count = reader.Count;
            for (int i = 0; i < count; i++)
            {
                string name = reader.GetName(i);
                Console.WriteLine(name);
                using (Stream s = reader.CreateStream(i))
                {
                    qw.AddVorbisContent(name, s);
                }
            }
        }
    }

    private void DoProcessQAS()
    {
        DoProcess_Vorbis();
        DoProcess_TTA();
    }

    private void DoProcess_Vorbis()
    {
        string[] files = Directory.GetFiles(_source, "*.ogg");
        foreach (string s in files)
        {
            string filename = Path.GetFileName(s);
            string name = Path.GetFileNameWithoutExtension(s);
            Console.WriteLine(filename);
            // The .qas name has no folder part, so the file lands in the working directory, not
            // the source folder.
            string qas = name + ".qas";
            using (FileStream fs = File.Create(qas))
            {
                QASWriter qw = new QASWriter(fs);
                qw.Prepare();
                using (FileStream fsin = File.OpenRead(s))
                {
                    qw.AddVorbisContent(fsin);
                }
                // Finish runs inside the using block so the header is written before the file
                // closes.
                qw.Finish();
            }
        }
    }

    private void DoProcess_TTA()
    {
        string[] files = Directory.GetFiles(_source, "*.tta");
        foreach (string s in files)
        {
            string filename = Path.GetFileName(s);
            string name = Path.GetFileNameWithoutExtension(s);
            Console.WriteLine(filename);

            string qas = name + ".qas";
            using (FileStream fs = File.Create(qas))
            {
                QASWriter qw = new QASWriter(fs);
                qw.Prepare();
                using (FileStream fsin = File.OpenRead(s))
                {
                    qw.AddTTAContent(fsin);
                }
                qw.Finish();
            }
        }
    }
}
