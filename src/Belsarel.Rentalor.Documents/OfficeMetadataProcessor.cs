/*
 * Strips document metadata from DOCX, XLSX, PPTX, ODT, ODS and ODP packages by reading the source
 * zip, checking it, and writing a rebuilt zip to the output stream. ProcessAsync first checks
 * total size, entry count, paths, attributes, CRC and signatures, buffering every entry's bytes in
 * memory. It then empties the metadata XML parts and builds a new archive in the original entry
 * order, taking each part from the replacement map or the buffered copy. UnsafePart handles path
 * checks and Serialize handles XML output.
 */
using Belsarel.Rentalor.Core;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace Belsarel.Rentalor.Documents;
public sealed class OfficeMetadataProcessor:IFileProcessor
{static readonly string[] Extensions={".docx",".xlsx",".pptx",".odt",".ods",".odp"};
public bool CanProcess(string id)=>id=="privacy.office_metadata";
/// <summary>
/// The overload without a source path always throws, because the suffix is the source's own
/// extension, lowercased, so ".DOCX" yields ".docx".
/// </summary>
public string GetOutputSuffix(string id,ImageOptions options){throw new UserOperationException("Az Office-kimenethez a forrásfájl formátuma szükséges.");}public string GetOutputSuffix(string id,string sourcePath,ImageOptions options){var ext=Path.GetExtension(sourcePath).ToLowerInvariant();if(!CanProcess(id)||!Extensions.Contains(ext))throw new UserOperationException("DOCX, XLSX, PPTX, ODT, ODS vagy ODP szükséges.");return ext;}
/// <summary>
/// Both the file size and the sum of declared entry lengths are capped at 200 MiB, and the package
/// may hold 1 to 10000 entries.
/// </summary>
public async Task ProcessAsync(string id,string sourcePath,Stream output,ImageOptions options,Action<double> progress,CancellationToken token){token.ThrowIfCancellationRequested();var suffix=GetOutputSuffix(id,sourcePath,options);using var source=new FileStream(sourcePath,FileMode.Open,FileAccess.Read,FileShare.Read);if(source.Length<=0||source.Length>200*1024*1024)throw new UserOperationException("A dokumentum legfeljebb 200 MiB lehet.");ZipContainerGuard.Validate(source);using var zip=new ZipArchive(source,ZipArchiveMode.Read,true);if(zip.Entries.Count<1||zip.Entries.Count>10000||zip.Entries.Sum(e=>e.Length)>200*1024*1024)throw new UserOperationException("A dokumentum kibontott mérete legfeljebb 200 MiB, részeinek száma 10000 lehet.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var replacements=new Dictionary<string,byte[]>();var contents=new Dictionary<string,byte[]>();long actualBytes=0;
// ODF packages need content.xml and META-INF/manifest.xml, while OOXML packages need their main
// part plus [Content_Types].xml.
bool odf=suffix==".odt"||suffix==".ods"||suffix==".odp";var requiredPart=suffix switch{".docx"=>"word/document.xml",".xlsx"=>"xl/workbook.xml",".pptx"=>"ppt/presentation.xml",_=>"content.xml"};if(zip.GetEntry(requiredPart)==null||zip.GetEntry(odf?"META-INF/manifest.xml":"[Content_Types].xml")==null)throw new UserOperationException("Hiányos Office-dokumentumcsomag.");
// The upper 16 attribute bits hold a Unix mode, so only no type, directory (0x4000) or regular
// file (0x8000) passes. Names are compared case-insensitively, so "A.xml" and "a.xml" together
// count as a duplicate.
foreach(var entry in zip.Entries){token.ThrowIfCancellationRequested();var name=entry.FullName;if(name.StartsWith('/')||name.Contains('\\')||name.Contains(':')||name.TrimEnd('/').Split('/').Any(p=>UnsafePart(p))||!names.Add(name)||((entry.ExternalAttributes>>16)&0xF000) is not (0 or 0x4000 or 0x8000)||(entry.ExternalAttributes&0x400)!=0)
throw new UserOperationException("Nem biztonságos dokumentumcsomag-útvonal.");
if(name.Contains("signature",StringComparison.OrdinalIgnoreCase)||name.Contains("encrypted",StringComparison.OrdinalIgnoreCase)){throw new UserOperationException("Aláírt vagy titkosított dokumentum nem módosítható.");}
using(var entryInput=entry.Open()){
// The running total across all entries and each entry's declared length are enforced while
// reading, so an entry cannot inflate beyond its header.
using var raw=new MemoryStream();var chunk=new byte[81920];uint crc=uint.MaxValue;int r;while((r=await entryInput.ReadAsync(chunk,token).ConfigureAwait(false))!=0){actualBytes+=r;if(actualBytes>200*1024*1024||raw.Length+r>entry.Length)throw new UserOperationException("A csomag tényleges kibontott mérete érvénytelen.");
// Bitwise reflected CRC-32 with polynomial 0xEDB88320, the zip checksum, updated byte by byte.
var span=chunk.AsSpan(0,r);for(int i=0;i<span.Length;i++){crc^=span[i];for(int k=0;k<8;k++)crc=(crc>>1)^((crc&1)!=0?0xEDB88320U:0);}
raw.Write(chunk,0,r);}
// The final inversion completes the CRC before it is compared with the header value.
if(raw.Length!=entry.Length||~crc!=entry.Crc32)throw new UserOperationException("Sérült Office-csomag (CRC).");contents[name]=raw.ToArray();}
// DTDs are prohibited and no resolver is set, so external entities are never loaded.
if(name.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".rels",StringComparison.OrdinalIgnoreCase)){using var stream=new MemoryStream(contents[name],false);using var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=200L*1024*1024});var document=XDocument.Load(reader,LoadOptions.PreserveWhitespace);if(document.Descendants().Any(e=>e.Name.LocalName is "encryption-data" or "Signature"||e.Attributes().Any(a=>a.Value.Contains("digital-signature",StringComparison.OrdinalIgnoreCase))))throw new UserOperationException("Aláírt vagy titkosított dokumentum nem módosítható.");
// A metadata relationship is allowed only in _rels/.rels with a non-External target equal to the
// fixed docProps path, because only those fixed paths get cleaned. Any other placement throws.
if(!odf&&name.EndsWith(".rels",StringComparison.OrdinalIgnoreCase))foreach(var relationship in document.Descendants().Where(e=>e.Name.LocalName=="Relationship")){var relationshipType=(string?)relationship.Attribute("Type")??"";var mappedPart=relationshipType.EndsWith("/metadata/core-properties",StringComparison.Ordinal)?"docProps/core.xml":relationshipType.EndsWith("/extended-properties",StringComparison.Ordinal)?"docProps/app.xml":relationshipType.EndsWith("/custom-properties",StringComparison.Ordinal)?"docProps/custom.xml":null;if(mappedPart!=null){if(name=="_rels/.rels"&&(((string?)relationship.Attribute("Target"))?.TrimStart('/')==mappedPart&&(string?)relationship.Attribute("TargetMode")!="External"))continue;throw new UserOperationException("Nem szabványos metaadatrész-elhelyezés; biztonságos tisztítása nem támogatott.");}}
// The root element and its namespace declarations stay, with only its children removed. In ODF,
// every meta.xml in any folder has its office:meta children emptied.
if(!odf&&name is "docProps/core.xml" or "docProps/app.xml" or "docProps/custom.xml"){document.Root!.RemoveNodes();replacements[name]=Serialize(document);}else if(odf&&Path.GetFileName(name)=="meta.xml"){XNamespace office="urn:oasis:names:tc:opendocument:xmlns:office:1.0";var meta=document.Root?.Element(office+"meta")??throw new UserOperationException("Hibás OpenDocument-metaadat.");meta.RemoveNodes();replacements[name]=Serialize(document);}
}
}
// The ODF mimetype entry is stored uncompressed, and every entry gets the 1980-01-01 timestamp, so
// original modification times are not carried over.
using var buffer=new MemoryStream();using(var result=new ZipArchive(buffer,ZipArchiveMode.Create,true))for(int i=0;i<zip.Entries.Count;i++){token.ThrowIfCancellationRequested();var original=zip.Entries[i];var entry=result.CreateEntry(original.FullName,original.FullName=="mimetype"?CompressionLevel.NoCompression:CompressionLevel.Optimal);entry.LastWriteTime=new DateTimeOffset(1980,1,1,0,0,0,TimeSpan.Zero);using var input=entry.Open();
if(replacements.TryGetValue(original.FullName,out var replacement)){ await input.WriteAsync(replacement,token).ConfigureAwait(false);}else await input.WriteAsync(contents[original.FullName],token).ConfigureAwait(false);
// Progress runs from just above 10 to 95. With 4 entries, the first reports 10+85·1/4 = 31.25.
progress(10+(85d*(i+1)/zip.Entries.Count));}
token.ThrowIfCancellationRequested();buffer.Position=0;await buffer.CopyToAsync(output,81920,token).ConfigureAwait(false);}
/// <summary>
/// The stem is the text before the first dot, so "com1.xml" gives "COM1" and is rejected, as are
/// trailing dots or spaces and control or wildcard characters.
/// </summary>
static bool UnsafePart(string part){var stem=part.Split('.')[0].ToUpperInvariant();return part.Length==0||part=="."||part==".."||part.EndsWith('.')||part.EndsWith(' ')||part.Any(c=>c<' '||"<>\"|?*".Contains(c))||stem is "CON" or "PRN" or "AUX" or "NUL"||(stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&"123456789¹²³".Contains(stem[3]));}
/// <summary>
/// UTF-8 is written without a BOM and without indentation, so preserved whitespace is not altered.
/// </summary>
static byte[] Serialize(XDocument document){using var ms=new MemoryStream();using(var writer=XmlWriter.Create(ms,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false}))document.Save(writer);return ms.ToArray();}
}
