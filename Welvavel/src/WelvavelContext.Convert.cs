/*
 * Runs one conversion at a time: it checks the source file, mode and target against the extension
 * tables, gets a destination from dstGiven or a save dialog, then dispatches by mode (crop,
 * compress, resize) or else by file kind (image, video, PDF, DOCX, or PDF output). The shared
 * convBusy flag and convCts are set only for the run and cleared in finally, so a call made during
 * a run is rejected. The token from convCts goes to most of the awaited steps. A cancelled run
 * deletes the destination and returns a cancelled marker, and other failures come back as
 * InvalidOperationException.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Welvavel;
internal sealed partial class WelvavelContext : ApplicationContext {
  /// <summary>
  /// Returns null when the save dialog is dismissed, which differs from the cancelled object
  /// returned on token cancellation.
  /// </summary>
  private async Task<object> ConvertAsync(string src, string mode, string to, string dstGiven, JsonElement o){
    ConvPremium();
    if(convBusy)throw new InvalidOperationException(L.T("Bir dönüştürme zaten sürüyor.","A conversion is already running."));
    if(!File.Exists(src))throw new InvalidOperationException(L.T("Bu dosya artık yerinde yok.","This file is no longer there."));
    var srcExt=ConvExt(src);
    var kind=ConvKind(srcExt)??throw new InvalidOperationException(L.T("Bu dosya türü çevrilemiyor.","This file type can't be converted."));
    var norm=ConvNorm(srcExt);
    if(!ConvModes(srcExt).Contains(mode))throw new InvalidOperationException(L.T("Bu dosyada bu iş yapılamıyor.","This can't be done with this file."));
    if(mode=="convert"&&!ConvTargets(srcExt).Contains(to))throw new InvalidOperationException(L.T("Bu dosya bu türe çevrilemiyor.","This file can't be converted to that type."));
    // Crop, compress and resize keep the source's normalized format, so only "convert" can change
    // the extension.
    var outExt=mode=="convert"?to:norm;
    var baseName=Path.GetFileNameWithoutExtension(src);
    // ad önerisi; dosya seçici herhangi bir uzantıyı iter — verilecek ad her
    // zaman çıktının gerçek uzantısıyla biter.
    var fileName=mode switch{
      "crop"=>baseName+" "+L.T("kırpılmış","cropped"),
      "compress"=>baseName+" "+L.T("küçük","compressed"),
      "resize"=>baseName+" "+L.T("boyutlandırılmış","resized"),
      _=>baseName,
    };
    string dst;
    if(!string.IsNullOrEmpty(dstGiven))dst=dstGiven;
    else{
      using var dlg=new SaveFileDialog{
        Title=L.T("Nereye kaydedilsin?","Where should it be saved?"),
        InitialDirectory=Path.GetDirectoryName(src),
        FileName=fileName+"."+outExt,
        Filter=outExt.ToUpperInvariant()+"|*."+outExt,
        DefaultExt=outExt,AddExtension=true,OverwritePrompt=true};
      if(ShowModal(dlg)!=DialogResult.OK)return null;
      dst=dlg.FileName;
    }
    // çıktı asla orijinalin üstüne yazılmaz
    if(string.Equals(Path.GetFullPath(dst),Path.GetFullPath(src),StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException(L.T("Asıl dosyanın üstüne kaydedilemez; başka bir ad seç.","It can't be saved over the original file; pick another name."));
    // The flag is set only after all checks and the dialog, so an early throw or null return
    // leaves no busy state behind.
    convBusy=true;convCts=new CancellationTokenSource();
    var ct=convCts.Token;
    try{
      long src0=new FileInfo(src).Length;
      List<string> outs;
      if(mode=="crop"){
        // modal'daki seçim görselin pikseline çevriliyor — sonuç tam bıraktığın kare
        double x0=Math.Clamp(Json.Dbl(o,"x0"),0,1),y0=Math.Clamp(Json.Dbl(o,"y0"),0,1),
          x1=Math.Clamp(Json.Dbl(o,"x1"),0,1),y1=Math.Clamp(Json.Dbl(o,"y1"),0,1);
        // Each side must span at least 0.2% of the page or image, and this also rejects a reversed
        // selection where x1 is less than x0.
        if(x1-x0<.002||y1-y0<.002)throw new InvalidOperationException(L.T("Kırpılacak alan çok küçük.","The area to crop is too small."));
        if(norm=="pdf"){
          var data=await File.ReadAllBytesAsync(src,ct);
          var tmp=await Task.Run(()=>Attachments.CropPdfFirstPage(data,(float)x0,(float)y0,(float)x1,(float)y1),ct);
          await File.WriteAllBytesAsync(dst,tmp,ct);
        }else{
          using var img=await ConvBitmapAsync(src,norm,ct);
          // The fractions scale to pixels, so x0=0.25 and x1=0.75 on an 800 px wide image give a
          // left edge of 200 and a right edge of 600.
          var r=Rectangle.FromLTRB(
            (int)Math.Round(x0*img.Width),(int)Math.Round(y0*img.Height),
            (int)Math.Round(x1*img.Width),(int)Math.Round(y1*img.Height));
          // Clips the rectangle to the bitmap, so rounding can't make Clone read outside the
          // image.
          r.Intersect(new Rectangle(0,0,img.Width,img.Height));
          if(r.Width<1||r.Height<1)throw new InvalidOperationException(L.T("Kırpılacak alan çok küçük.","The area to crop is too small."));
          using var cropped=img.Clone(r,PixelFormat.Format32bppArgb);
          await ConvWriteImageAsync(cropped,norm,dst,ct);
        }
        outs=[dst];
      }else if(mode=="compress"){
        // orijinal yerinde küçültülmez: sıkıştırılmış yeni kopyayı verir
        var (maxDim,q)=Json.Has(o,"level")?(Json.Str(o,"level")switch{"high"=>(2400,82L),"small"=>(1100,55L),_=>(1600,68L)}):(1600,68L);
        var data=await File.ReadAllBytesAsync(src,ct);
        var tmp=await Task.Run(()=>Attachments.CompressPdf(data,maxDim,q),ct);
        // PDF zaten iyi sıkıştırılmışsa daha küçük olmayabilir: küçülmediyse yazma
        if(tmp.Length>=src0*.98)throw new InvalidOperationException(L.T("Bu PDF zaten iyi sıkıştırılmış; daha küçük olmadı, kaydedilmedi.","This PDF is already well compressed; it didn't get smaller, so nothing was saved."));
        await File.WriteAllBytesAsync(dst,tmp,ct);
        outs=[dst];
      }else if(mode=="resize"){
        using var res=await ConvResizeAsync(src,norm,o,ct);
        await ConvWriteImageAsync(res,norm,dst,ct);
        outs=[dst];
      }else if(kind=="image"){
        if(ConvVector(kind,to,o)){
          using var bmp=await ConvBitmapAsync(src,norm,ct);
          var opts=ConvVecOpts(o);
          var res=await Task.Run(()=>Vectorize.Trace(bmp,opts),ct);
          // SVG is written as UTF-8 without a BOM, while DOCX text below is written with one.
          if(to=="svg")await File.WriteAllTextAsync(dst,Vectorize.ToSvg(res),new System.Text.UTF8Encoding(false),ct);
          else await File.WriteAllBytesAsync(dst,Vectorize.ToPdf(res),ct);
          outs=[dst];
        }else outs=[await ConvImageAsync(src,norm,to,dst,ct)];
      }else if(kind=="video")outs=[await TranscodeFileAsync(src,dst,to,p=>prog(p),ct)];
      else if(norm=="pdf")outs=await ConvPdfImages(src,dst,ct,p=>prog(p),to);
      else if(norm=="docx"){
        await File.WriteAllTextAsync(dst,Attachments.Docx(src),new System.Text.UTF8Encoding(true),ct);
        outs=[dst];
      }else outs=[await ConvToPdfAsync(src,norm,dst)];
      var outTotal=outs.Sum(f=>new FileInfo(f).Length);
      Log.Write("dönüştür",$"{mode} {norm} → {outExt}: {outs.Count} dosya, {src0/1024} KB → {outTotal/1024} KB");
      return new{path=outs[0],outputs=outs,name=Path.GetFileName(outs[0]),count=outs.Count,src=src0,total=outTotal};
    }catch(OperationCanceledException){
      // Deletes whatever file is at dst, including one the user agreed to overwrite in the dialog.
      try{if(File.Exists(dst))File.Delete(dst);}catch{}
      Log.Write("dönüştür","iptal edildi");
      return new{cancelled=true};
    }catch(Exception x){
      // Only an empty output is removed after a failure; a partly written non-empty file stays.
      try{if(File.Exists(dst)&&new FileInfo(dst).Length==0)File.Delete(dst);}catch{}
      Log.Write("dönüştür",$"{mode} {srcExt} → {outExt}: {x.GetType().Name}: {x.Message}");
      // Messages from InvalidOperationException pass through unchanged, and any other exception
      // gets the generic text in front of its own message.
      throw x is InvalidOperationException?x:new InvalidOperationException(L.T("Dosya çevrilemedi.","The file couldn't be converted.")+" "+x.Message);
    }finally{convBusy=false;convCts?.Dispose();convCts=null;}
  }
}
