/*
 * Table-based sine and cosine: Init fills 256 samples of one turn and their per-step differences,
 * and Get, Sin and Cos turn radians into a 24-bit fixed-point angle whose top 8 bits pick a sample
 * and whose low 16 bits interpolate toward the next one. Init must run before any lookup, since
 * the tables stay null until then.
 */
namespace weltador
{
public class zenderiaSinCos
{
    // サイン関数のテーブル(sin(x)のx=[0, 2pi)のテーブル値)。
    static float[] ms_tbl0;
    
    // テーブルの差分値。
    static float[] ms_tbl1;

    public static void Init()
    {
        // Repeat calls return here, so the tables are built once.
        if( ms_tbl0 != null ) return;
        ms_tbl0 = new float[ 256 ];
        ms_tbl1 = new float[ 256 ];
            
        for( int i = 0; i < 256; ++i )
        {
            ms_tbl0[ i ] = UnityEngine.Mathf.Sin( i * ( 1.0f / 256.0f ) * UnityEngine.Mathf.PI * 2.0f );
        }
            
        for( int i = 0; i < 256; ++i )
        {
            // The difference is pre-divided by 65536 so a lookup can multiply it by the raw 16-bit
            // fraction; index 255 wraps to 0 so interpolation stays continuous at 2π.
            ms_tbl1[ i ] = ( ms_tbl0[ (i+1) & (256-1) ] - ms_tbl0[ i ] ) / ( 65536.0f );
        }
    }
        
    public static void Get(float r, out float sin, out float cos)
    {
        // Radians become turns. Subtracting the truncated part leaves a value in (-1, 1); the mask
        // after scaling wraps negative turns into range, since two's complement keeps the value
        // modulo 2^24.
        r *= 0.159155f;//(1/(2*pi));
        r = r - (int)r;

        // E.g. r = π/2 is about 0.25 turn, which lands at or next to entry 64 of 256, where the
        // table holds sin(π/2) = 1.
        int index = (int)( r*( 256.0f*65536.0f ) ) & ( 256*65536 - 1 );
        
        int fraction = index & 65535;
        index >>= 16;

        sin = ms_tbl0[ index ] + ms_tbl1[ index ] * fraction;

        // Addition binds before &, so this is (index + 64) & 255: a quarter turn ahead, where the
        // sine table gives the cosine.
        int q = index + ( 256 >> 2 ) & ( 256 - 1 );

        cos = ms_tbl0[ q ] + ms_tbl1[ q ] * fraction;
    }

    public static float Sin(float r)
    {
        r *= 0.159155f;//(1/(2*pi));
        r = r - (int)r;

        int index = (int)( r*( 256.0f*65536.0f ) ) & ( 256*65536 - 1 );
        
        int fraction = index & 65535;
        index >>= 16;

        return ms_tbl0[ index ] + ms_tbl1[ index ] * fraction;
    }

    public static float Cos(float r)
    {
        r *= 0.159155f;//(1/(2*pi));
        r = r - (int)r;

        // Adds a quarter turn in fixed point before masking, the same shift Get applies to its
        // table index.
        int index = (int)( r*( 256.0f*65536.0f ) + ( 256 >> 2)* 65536.0f ) & ( 256*65536 - 1 );
        
        int fraction = index & 65535;
        index >>= 16;

        return ms_tbl0[ index ] + ms_tbl1[ index ] * fraction;
    }
}
}
