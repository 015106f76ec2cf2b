/*
 * Locates a document-shaped quadrilateral in a small grayscale image. An Otsu threshold splits the
 * pixels, each 4-connected region of either polarity is flood-filled, and a four-corner polygon is
 * fitted to its convex hull. Regions that pass the size, border, fill and edge-contrast tests are
 * scored, and the best one is returned.
 */
using System.Numerics;

namespace Belsarel.Rentalor.DocumentEdges;

public static class DocumentContourDetector
{
    public static (DocumentQuad? Quad,double Confidence) Detect(byte[] gray,int width,int height,CancellationToken token=default)
    {
        // Gray holds width*height bytes, one per pixel, in row-major order.
        if(width<32||height<32||width>960||height>960||gray.Length!=width*height)throw new ArgumentException("32–960 px-es szürke detektorkép szükséges.");
        var histogram=new int[256]; foreach(var v in gray)histogram[v]++; double sum=Enumerable.Range(0,256).Sum(i=>(double)i*histogram[i]); double wb=0,best=0;int sb=0,thr=0;
        // Otsu search: sb*wf*(difference of class means)² is largest at thr, so pixels at or below
        // thr form one class.
        for(int t=0;t<255;t++){sb+=histogram[t];wb+=t*histogram[t];int wf=gray.Length-sb;if(sb==0||wf==0)continue;double m=wb/sb-(sum-wb)/wf;double variance=(double)sb*wf*m*m;if(variance>best){best=variance;thr=t;}}
        // Divided by N² this becomes the fraction form: a half/half split of levels 50 and 200
        // gives 0.25*150²=5625, while flatter images fall under 120 and yield no result.
        if(best/((double)gray.Length*gray.Length)<120)return(null,0);
        DocumentQuad? bestQuad=null;double bestScore=0;
        // A sötét háttérasztal és a világos lap különböző polaritással keresendők.
        var offsets=new[]{-1,1,-width,width};
        foreach(var bright in new[]{true,false})
        {
            bool Foreground(int index)=>bright?gray[index]>thr:gray[index]<=thr;
            // Pixels are marked seen before they are pushed, so gray.Length slots always suffice.
            var seen=new bool[gray.Length];var stack=new int[gray.Length];
            for(int start=0;start<gray.Length;start++)
            {
                if((start&4095)==0)token.ThrowIfCancellationRequested();
                if(seen[start]||!Foreground(start))continue;
                int top=0,count=1;stack[0]=start;seen[start]=true;bool borderTouch=false;var boundary=new List<DocumentPoint>();
                while(top<count)
                {
                    if((top&4095)==0)token.ThrowIfCancellationRequested();
                    int p=stack[top++];int x=p%width,y=p/width;if(x<2||y<2||x>=width-2||y>=height-2)borderTouch=true;
                    bool edge=false;
                    foreach(var offset in offsets)
                    {
                        // Off-image neighbours, including horizontal steps that would wrap to
                        // another row, count as edge pixels.
                        int n=p+offset;if(n<0||n>=gray.Length||(offset==-1&&x==0)||(offset==1&&x==width-1)){edge=true;continue;}
                        if(!Foreground(n)){edge=true;continue;}
                        if(!seen[n]){seen[n]=true;stack[count++]=n;}
                    }
                    // The list stops one past 50000, which makes the filter below reject the
                    // region.
                    if(edge&&boundary.Count<=50000)boundary.Add(new(x,y));
                }
                // Belső árnyék/letűnő betű ne, teljes keretet elérő háttér se legyen dokumentum.
                if(borderTouch||count<gray.Length*0.08||count>gray.Length*0.94||boundary.Count>50000)continue;
                var hull=Hull(boundary);if(hull.Count<4)continue;
                // Hull area must be taken before BestQuadrilateral, which trims the same list in
                // place.
                double hullArea=DocumentQuad.Area(hull);
                var quad=BestQuadrilateral(hull,token);
                double quadArea=DocumentQuad.Area(quad);
                // The quad must cover at least 94% of the hull area, and the region's pixels must
                // fill at least 55% of the quad.
                if(quadArea/hullArea<.94||count/quadArea<.55)continue;
                // Az origóhoz legközelebbi sarokkal induljon; a ciklikus pont-permutáció ugyanaz a poligon.
                var first=Enumerable.Range(0,4).MinBy(i=>quad[i].X+quad[i].Y);
                var ordered=Enumerable.Range(0,4).Select(i=>quad[(first+i)%4]).ToArray();
                var candidate=new DocumentQuad(ordered[0],ordered[1],ordered[2],ordered[3]);
                try{candidate.Validate(width,height);}catch{continue;}
                double contrast=0;bool edgesStrong=true;
                for(int e=0;e<4;e++)
                {
                    var a=ordered[e];var b=ordered[(e+1)%4];double len=DocumentQuad.Distance(a,b);
                    double nx=-(b.Y-a.Y)/len,ny=(b.X-a.X)/len;int strong=0;
                    // Seventeen samples from 10% to 90% along each edge compare pixels three
                    // pixels out on each side along the unit normal. Every edge needs twelve
                    // differences of at least 18.
                    for(int step=2;step<19;step++)
                    {
                        double t=step/20.0,x=a.X+(b.X-a.X)*t,y=a.Y+(b.Y-a.Y)*t;
                        double diff=Math.Abs(GrayAt(x+nx*3,y+ny*3)-GrayAt(x-nx*3,y-ny*3));contrast+=diff;if(diff>=18)strong++;
                    }
                    if(strong<12)edgesStrong=false;
                }
                if(!edgesStrong)continue;
                // Example: a hull fit of 0.98, contrast 5100 summed over the 68 samples and a quad
                // covering 40% of the image give .49+.225+.16=0.875.
                double score=.5*(quadArea/hullArea)+.3*Math.Min(1,contrast/6800)+.2*Math.Min(1,quadArea/(gray.Length*.5));
                if(score>bestScore){bestScore=score;bestQuad=candidate;}
                int GrayAt(double px,double py)=>gray[Math.Clamp((int)Math.Round(py),0,height-1)*width+Math.Clamp((int)Math.Round(px),0,width-1)];
            }
        }
        return(bestQuad,bestScore);
    }
    /// <summary>
    /// Trims the hull to 128 vertices by repeatedly removing the one with the smallest absolute
    /// Cross against its neighbours. Then, for every diagonal a–c, it picks the b and d that
    /// maximise Cross on each side and keeps the largest sum.
    /// </summary>
    private static List<DocumentPoint> BestQuadrilateral(List<DocumentPoint> hull,CancellationToken token)
    {
        while(hull.Count>128)hull.RemoveAt(Enumerable.Range(0,hull.Count).MinBy(i=>Math.Abs(DocumentQuad.Cross(hull[(i+hull.Count-1)%hull.Count],hull[i],hull[(i+1)%hull.Count]))));
        double best=-1;List<DocumentPoint> quad=[];
        for(int a=0;a<hull.Count-3;a++)
        {
            token.ThrowIfCancellationRequested();
            for(int c=a+2;c<hull.Count-1;c++)
            {
                int b=Enumerable.Range(a+1,c-a-1).MaxBy(i=>DocumentQuad.Cross(hull[a],hull[i],hull[c]));
                int d=Enumerable.Range(c+1,hull.Count-c-1).MaxBy(i=>DocumentQuad.Cross(hull[a],hull[c],hull[i]));
                double score=DocumentQuad.Cross(hull[a],hull[b],hull[c])+DocumentQuad.Cross(hull[a],hull[c],hull[d]);
                if(score>best){best=score;quad=[hull[a],hull[b],hull[c],hull[d]];}
            }
        }
        return quad;
    }
    /// <summary>
    /// Monotone-chain hull over distinct points. The &lt;=0 test drops collinear points, and the
    /// closing repeat of the first point is removed.
    /// </summary>
    private static List<DocumentPoint> Hull(List<DocumentPoint> points)
    {
        var pts=points.Distinct().OrderBy(p=>p.X).ThenBy(p=>p.Y).ToArray();var hull=new List<DocumentPoint>();int lower=0;
        foreach(var p in pts){while(hull.Count>=2&&DocumentQuad.Cross(hull[^2],hull[^1],p)<=0)hull.RemoveAt(hull.Count-1);hull.Add(p);}
        lower=hull.Count;for(int i=pts.Length-2;i>=0;i--){var p=pts[i];while(hull.Count>lower&&DocumentQuad.Cross(hull[^2],hull[^1],p)<=0)hull.RemoveAt(hull.Count-1);hull.Add(p);}
        if(hull.Count>1)hull.RemoveAt(hull.Count-1);return hull;
    }
}
