/*
 * Gates drawing output by licence edition, marks hobby output, and converts DXF to DWG through
 * external programs. LicenseOutput.Prepare runs the edition check first. For hobby licences it
 * then tags ZCAD JSON with a usage record, or adds a labelled band below SVG and PNG output.
 * PdfScript builds a pdf-lib script that adds the same band to every PDF page.
 * NativeExchange.ConvertAsync writes the DXF to a fresh folder and runs ConvertFileAsync, which
 * hash-checks the converter files, runs one converter, may switch once to the other and checks the
 * output header. The shared Mode field is read once when each conversion starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Globalization;

namespace WerkCAD {
internal static class LicenseOutput {
    internal const string PrivateLabel="ZEL2CAD HOBBY - NUR PRIVATE NUTZUNG";
    /// <summary>
    /// ZCAD always passes and every other extension needs an active licence. Hobby is also refused
    /// the five listed formats, so any extension outside that list, such as .pdf, passes for hobby.
    /// </summary>
    internal static void Check(LicenseState state,string extension){
        if(extension==".zcad")return;
        if(!state.pro)throw new InvalidOperationException("Lizenz nicht aktiv. Die Zeichnung kann als ZCAD gesichert werden.");
        if(state.edition=="hobby"&&(extension==".dxf"||extension==".dwg"||extension==".csv"||extension==".wlib"||extension==".json"))throw new InvalidOperationException("DXF/DWG, Listen- und Bibliotheksausgabe benoetigen Pro Business. Hobby bietet ZCAD, PDF, SVG, PNG und Drucken fuer private Projekte.");
    }
    internal static byte[] Prepare(byte[] bytes,string extension,LicenseState state){
        Check(state,extension);
        // Only active hobby licences get marked. An inactive licence can get past Check only with
        // .zcad, whose bytes then return unchanged.
        if(state.edition!="hobby"||!state.pro)return bytes;
        if(extension==".zcad"){
            var model=Program.Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(bytes));
            // The JSON must be an object with an entities key. licenseUsage is added or
            // overwritten, and the whole model is serialized again.
            if(model==null||!model.ContainsKey("entities"))throw new InvalidDataException("Ungueltige ZCAD-Datei.");
            model["licenseUsage"]=new{edition="hobby",usage="private",termsVersion="hobby-private-1"};
            return Encoding.UTF8.GetBytes(Program.Json.Serialize(model));
        }
        if(extension==".svg")return Svg(bytes);
        if(extension==".png")return Png(bytes);
        // PDF and other allowed formats return unchanged here; PdfScript produces the script that
        // marks PDFs.
        return bytes;
    }
    static byte[] Svg(byte[] bytes){
        var document=new XmlDocument{XmlResolver=null};
        using(var stream=new MemoryStream(bytes)){
            // With DTD processing prohibited, a DOCTYPE makes Load throw. With no resolver, no
            // external resource is fetched.
            using(var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);
        }
        var root=document.DocumentElement;
        if(root==null||root.LocalName!="svg")throw new InvalidDataException("Ungueltige SVG-Ausgabe.");
        // The viewBox needs exactly four numbers split by spaces or commas. A missing attribute
        // gives an empty array and is rejected.
        var viewBox=root.GetAttribute("viewBox").Split(new[]{' ',','},StringSplitOptions.RemoveEmptyEntries);
        if(viewBox.Length!=4)throw new InvalidDataException("SVG-Zeichenflaeche fehlt.");
        double x=Number(viewBox[0]),y=Number(viewBox[1]),width=Number(viewBox[2]),height=Number(viewBox[3]);
        if(width<=0||height<=0)throw new InvalidDataException("Ungueltige SVG-Zeichenflaeche.");
        // Example: a 260 by 240 viewBox gives fontSize min(10, 10) = 10 and bandHeight 24, so the
        // new viewBox is 260 by 264.
        double fontSize=Math.Min(width/26,height/24),bandHeight=fontSize*2.4;
        root.SetAttribute("viewBox",F(x)+" "+F(y)+" "+F(width)+" "+F(height+bandHeight));
        // The canvas grows downward by the band height, and dropping the fixed height keeps it
        // from holding the drawing at its old size.
        root.RemoveAttribute("height");
        // The elements are created in the root's namespace so they are SVG elements. Appending
        // them last places them after all existing content.
        var band=document.CreateElement("rect",root.NamespaceURI);
        band.SetAttribute("x",F(x));band.SetAttribute("y",F(y+height));band.SetAttribute("width",F(width));band.SetAttribute("height",F(bandHeight));band.SetAttribute("fill","white");
        root.AppendChild(band);
        var text=document.CreateElement("text",root.NamespaceURI);
        // The text is centred across the band, with its baseline at 68% of the band height: 16.32
        // below the drawing in the example above.
        text.SetAttribute("x",F(x+width/2));text.SetAttribute("y",F(y+height+bandHeight*.68));
        text.SetAttribute("font-family","Arial, sans-serif");text.SetAttribute("font-size",F(fontSize));text.SetAttribute("text-anchor","middle");
        text.SetAttribute("fill","#9a2d18");text.InnerText=PrivateLabel;root.AppendChild(text);
        return Encoding.UTF8.GetBytes(document.OuterXml);
    }
    static double Number(string text){
      // Invariant culture makes "1.5" parse the same on any system locale. NaN and infinities are
      // rejected.
      double value;if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||double.IsInfinity(value))throw new InvalidDataException("Ungueltige SVG-Koordinate.");
      return value;
    }
    /// <summary>
    /// The "R" format with invariant culture writes a period decimal point and round-trips the full
    /// double value.
    /// </summary>
    static string F(double value){return value.ToString("R",CultureInfo.InvariantCulture);}
    static byte[] Png(byte[] bytes){
        using(var stream=new MemoryStream(bytes))using(var image=Image.FromStream(stream)){
            // The product is taken in long so it cannot overflow int. For example, 8000 by 4000 is
            // exactly 32 million pixels and passes; anything larger throws before the bigger
            // bitmap is allocated.
            if((long)image.Width*image.Height>32000000L)throw new InvalidDataException("Bildausgabe zu gross.");
            // Example: a 1000 px wide image gets a band of max(26, 20) = 26 px and a font of
            // max(7, 14.7) = 14.7 px. A 2000 px image gets a 40 px band.
            int band=Math.Max(26,image.Width/50);
            using(var bitmap=new Bitmap(image.Width,image.Height+band,PixelFormat.Format32bppArgb))
            using(var g=Graphics.FromImage(bitmap))
            using(var font=new Font("Arial",Math.Max(7,image.Width/68F),FontStyle.Bold,GraphicsUnit.Pixel))
            using(var brush=new SolidBrush(Color.FromArgb(154,45,24)))
            using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}){
                g.Clear(Color.White);
                // The source is drawn at the origin into a rectangle of its own pixel size, so its
                // pixels keep their size whatever its resolution. The white from Clear fills the
                // band and shows through transparent areas.
                g.DrawImage(image,0,0,image.Width,image.Height);
                g.DrawString(PrivateLabel,font,brush,new RectangleF(0,image.Height,image.Width,band),format);
                using(var output=new MemoryStream()){bitmap.Save(output,ImageFormat.Png);return output.ToArray();}
            }
        }
    }
    /// <summary>
    /// Returns JavaScript source, not bytes. The base64 PDF and the label are embedded through JSON
    /// string serialization, so each becomes a quoted literal. The async function resolves to
    /// base64 of the marked PDF. For a 600-wide crop box, size is 10 and the band is 25, so the
    /// media and crop boxes start 25 units lower. Output goes to String.fromCharCode in 24576-byte
    /// chunks to limit the argument count.
    /// </summary>
    internal static string PdfScript(byte[] bytes){
        return "(async function() {\n                const input = Uint8Array.from(atob("+Program.Json.Serialize(Convert.ToBase64String(bytes))+"), c => c.charCodeAt(0));\n                const pdf = await PDFLib.PDFDocument.load(input);\n                const font = await pdf.embedFont(PDFLib.StandardFonts.HelveticaBold);\n                for (const page of pdf.getPages()) {\n                    const crop = page.getCropBox();\n                    const size = Math.min(10, crop.width / 30);\n                    const height = size * 2.5;\n                    // Add a margin below the existing page without obscuring its contents.\n                    page.setMediaBox(crop.x, crop.y - height, crop.width, crop.height + height);\n                    page.setCropBox(crop.x, crop.y - height, crop.width, crop.height + height);\n                    page.drawRectangle({ x: crop.x, y: crop.y - height, width: crop.width, height, color: PDFLib.rgb(1, 1, 1) });\n                    const label = "+Program.Json.Serialize(PrivateLabel)+";\n                    page.drawText(label, { x: crop.x + Math.max(2, (crop.width - font.widthOfTextAtSize(label, size)) / 2), y: crop.y - height + size * .8, size, font, color: PDFLib.rgb(.6, .18, .09) });\n                }\n                pdf.setSubject('ZEL2CAD Hobby | Nur private Nutzung');\n                const output = await pdf.save();\n                const chunks = [];\n                for (let i = 0; i < output.length; i += 24576) chunks.push(String.fromCharCode(...output.subarray(i, i + 24576)));\n                return btoa(chunks.join(''));\n            })()";
    }
}

/// <summary>
/// Thrown for nonzero converter exits and for incomplete converter output.
/// </summary>
internal sealed class DrawingReadException:IOException { internal DrawingReadException(string message):base(message) {} }
internal static class NativeExchange {
    /// <summary>
    /// Mode values used are auto, own, model and acadsharp. Any other value picks converters and a
    /// label like auto but never falls back, since fallback requires exactly "auto".
    /// </summary>
    internal static string Mode="auto";
    /// <summary>
    /// Maps each selectable version to the six ASCII characters a written DWG must start with.
    /// Ordinal comparison makes the keys case-sensitive.
    /// </summary>
    internal static readonly Dictionary<string,string> WriteFormats=new Dictionary<string,string>(StringComparer.Ordinal){
        {"ACAD2000","AC1015"},{"ACAD2004","AC1018"},{"ACAD2007","AC1021"},{"ACAD2010","AC1024"},{"ACAD2013","AC1027"},{"ACAD2018","AC1032"}
    };
    internal static bool SupportsDwg(){ return true; }
    internal static string Label{get{return Mode=="model"?"QuariRa Modellimport":Mode=="own"?"QuariRa DWG 2000":Mode=="acadsharp"?"ACadSharp 3.8.67":"QuariRa DWG mit automatischer Kompatibilität";}}
    /// <summary>
    /// Each resource line is "hash filename", split at the first space. The filename may have no
    /// directory part, so only files directly in dir are opened. Each stream joins locks before
    /// hashing and stays open read-only until the caller disposes it. A hex mismatch, ignoring
    /// case, throws, and so does a missing file.
    /// </summary>
    static void Verify(List<FileStream> locks,string dir){
        using(var list=new StreamReader(typeof(NativeExchange).Assembly.GetManifestResourceStream("WerkCAD.Exchange.sha256")))
        using(var sha=SHA256.Create()){
            string line;
            while((line=list.ReadLine())!=null){
                var parts=line.Split(new[]{' '},2);
                if(parts.Length!=2 || parts[1]!=Path.GetFileName(parts[1]))throw new InvalidDataException("Ungültiges Komponenteninventar.");
                var stream=File.OpenRead(Path.Combine(dir,parts[1]));locks.Add(stream);
                if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").Equals(parts[0],StringComparison.OrdinalIgnoreCase))continue;
                throw new InvalidDataException("DWG-Komponente verändert. Installationsdateien prüfen.");
            }
        }
    }
    internal sealed class Result {
        internal string Notice;
        internal string Fallback;
    }
    internal static Task<Result> ConvertFileAsync(string source,string target,string version="ACAD2000") {
        // Mode is captured before Task.Run, so changing it later does not affect a conversion
        // already started.
        string mode=Mode;
        return Task.Run(delegate {
            bool dwg=Path.GetExtension(source).Equals(".dwg",StringComparison.OrdinalIgnoreCase);
            if(!dwg && !WriteFormats.ContainsKey(version))throw new InvalidDataException("Ungültige DWG-Version.");
            // Own and model modes can write only ACAD2000. The version is checked only for non-DWG
            // input.
            if(!dwg && version!="ACAD2000" && (mode=="own" || mode=="model"))throw new InvalidOperationException("QuariRa DWG schreibt DWG 2000.");
            // An existing target is refused, which also lets the fallback step treat any file
            // present after a failure as leftover output.
            if(File.Exists(target))throw new IOException("Eine Zieldatei mit diesem Namen existiert bereits.");
            string runtime=AppDomain.CurrentDomain.BaseDirectory;var locks=new List<FileStream>();
            try {
                // The own converter takes DWG input and ACAD2000 output unless the mode is
                // acadsharp. All other versions go to Zel2CAD.Exchange.exe.
                Verify(locks,runtime);bool own=mode!="acadsharp" && (dwg || version=="ACAD2000");Result result=new Result();
                while(true){
                    // Arguments are source and target, then the version for DXF input. For DWG
                    // input in model mode, MODELL is added.
                    string exe=Path.Combine(runtime,own?"QuariRa.Dwg.exe":"Zel2CAD.Exchange.exe"),arguments=Quote(source)+" "+Quote(target)+(dwg?(mode=="model"?" MODELL":""):" "+version);
                    var start=new ProcessStartInfo(exe,arguments){WorkingDirectory=Path.GetDirectoryName(target),UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
                    List<int> numbers=new List<int>(4);string reason=null;
                    using(var process=new Process{StartInfo=start}){
                        // The first four integer stdout lines become counts. For the own
                        // converter, a ZELMODEL= line shorter than 9000 characters has its base64
                        // rest decoded into Notice.
                        process.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){int v;if(numbers.Count<4 && int.TryParse(e.Data,out v))numbers.Add(v);else if(own && e.Data!=null && e.Data.StartsWith("ZELMODEL=",StringComparison.Ordinal) && e.Data.Length<9000)result.Notice="ZELMODEL:"+Encoding.UTF8.GetString(Convert.FromBase64String(e.Data.Substring(9)));};
                        process.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){if(reason==null && !string.IsNullOrWhiteSpace(e.Data))reason=e.Data;};
                        // Parameterless WaitForExit also waits for the redirected output to be
                        // fully read, so numbers and reason are complete when used.
                        process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();process.WaitForExit();int code=process.ExitCode;
                        // In auto mode, exit code 20 from the own converter retries once with the
                        // other converter, because own becomes false, so the loop runs at most
                        // twice. A target left behind by the first attempt throws instead.
                        if(own && code==20 && mode=="auto"){if(File.Exists(target))throw new InvalidDataException("Unerwartete Teilausgabe des Konverters.");result.Fallback="ACadSharp 3.8.67";own=false;continue;}
                        // Codes 4 and 5 have fixed messages only for the other converter. Any
                        // other nonzero code reports the first non-blank stderr line, or the code
                        // itself.
                        if(code==4 && !own)throw new DrawingReadException("Die Zeichnung enthält keine lesbaren Modell- oder Papierbereichsobjekte.");
                        if(code==5 && !own)throw new DrawingReadException("Die Ausgabekontrolle meldet abweichende Modellobjekte oder Papierlayouts.");
                        if(code!=0)throw new DrawingReadException((own?"QuariRa DWG":"ACadSharp")+": "+(reason??("Fehlercode "+code)));
                        // Example: counts 3, 1, 0, 2 give ZELDWG_NOTICES=3|AC|1|0|2. A first count
                        // of 0 leaves Notice unset.
                        if(!own && numbers.Count==4 && numbers[0]>0)result.Notice="ZELDWG_NOTICES="+numbers[0]+"|AC|"+numbers[1]+"|"+numbers[2]+"|"+numbers[3];
                    }
                    using(var stream=File.OpenRead(target)){
                        if(stream.Length<6)throw new DrawingReadException("Konverterausgabe unvollständig.");
                        // For DXF input, the first six bytes must equal the mapped header;
                        // ACAD2004 output, for example, must start with AC1018.
                        if(!dwg){byte[] head=new byte[6];stream.Read(head,0,head.Length);if(Encoding.ASCII.GetString(head)!=WriteFormats[version])throw new InvalidDataException("Das erzeugte DWG-Format weicht von der Auswahl ab.");}
                    }return result;
                }
            } finally { foreach(var item in locks)item.Dispose(); }
        });
    }
    internal static async Task<byte[]> ConvertAsync(byte[] input,string inputExtension,string outputExtension,string dataRoot,string version="ACAD2000") {
        if(inputExtension!=".dxf" || outputExtension!=".dwg")throw new InvalidDataException("Ungültige Ausgaberichtung.");
        // Each call gets its own GUID-named folder, so parallel conversions never share files and
        // the target never exists in advance.
        var folder=Path.Combine(dataRoot,"Conversions",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
        try {
            string source=Path.Combine(folder,"drawing.dxf"),target=Path.Combine(folder,"drawing.dwg");
            await Task.Run(delegate { File.WriteAllBytes(source,input); });
            await ConvertFileAsync(source,target,version);
            return await Task.Run(delegate { return File.ReadAllBytes(target); });
        } finally { CleanFolder(folder); }
    }
    internal static void CleanFolder(string folder){
        Guid name;
        // Only a folder named as a 32-digit N-format GUID is deleted; any other path is left
        // alone. IO and access errors are swallowed, which may leave the folder behind.
        if(!Guid.TryParseExact(Path.GetFileName(folder),"N",out name))return;
        try{Directory.Delete(folder,true);}catch(IOException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Quote characters are removed before wrapping, so each path always forms exactly one quoted
    /// argument.
    /// </summary>
    static string Quote(string value){return "\""+value.Replace("\"","")+"\"";}
}
}
