/*
 * Wraps a UI Text that shows one HUD value: a string tag, an integer, a fraction, an integer with
 * a label, a time, or a time with a delta. Each setter records the kind it wrote and the values
 * behind it, and rebuilds the text only when one of these changes. Formatting goes through HUD's
 * shared stringBuilder. An optional title element, found in Awake among the children, is enabled
 * and disabled along with it. Awake must run before any setter or color access, since they all use
 * the cached Text.
 */
using UnityEngine;
using UnityEngine.UI;

public class HUDElement : MonoBehaviour
{
    /// <summary>
    /// Records which setter last wrote the text, so switching kinds forces a rebuild even when the
    /// stored values happen to match.
    /// </summary>
    enum HUDTypes
    {
        Blank,
        String,
        Integer,
        Fraction,
        IntegerString,
        Time,
        TimeDelta
    }
    public HUDElement title;
    HUDTypes type = HUDTypes.Blank;
    Text text;
    StringTags stringTag;
    int intValue;
    int intValue2;
    float floatValue;
    float floatValue2;
    
    public Color color
    {
        get { return text.color; }
        set { text.color = value; }
    }

    public void Awake()
    {
        text = GetComponent<Text>();
        // The search also returns this object's own HUDElement, so that one is skipped and the
        // first other one becomes the title. If none exists, title keeps any value it already had.
        HUDElement[] elements = GetComponentsInChildren<HUDElement>();
        
        foreach ( HUDElement e in elements )
        {
            if ( e != this )
            {
                title = e;
                break;
            }
        }
    }

    public void Set( StringTags newTag )
    {
        if ( type != HUDTypes.String || stringTag != newTag )
        {
            type = HUDTypes.String;
            stringTag = newTag;
            // StringTable.Get is called only on a change, not every frame.
            text.text = StringTable.Get( stringTag );
        }
    }
    
    public void Set( int newValue )
    {
        if ( type != HUDTypes.Integer || intValue != newValue )
        {
            type = HUDTypes.Integer;
            intValue = newValue;
			text.text = intValue.ToString();
        }
    }
    
    public void SetFraction( int num, int den )
    {
        if ( type != HUDTypes.Fraction || intValue != num || intValue2 != den )
        {
            type = HUDTypes.Fraction;
            intValue = num;
            intValue2 = den;
            // Format: num/den as in 1/24 or 1/100.
			HUD.stringBuilder.Length = 0;
			// For example, SetFraction(2, 3) shows 2 / 3.
			HUD.stringBuilder.Append( num ).Append(" / ").Append( den );
			text.text = HUD.stringBuilder.ToString();
        }
    }
    
    public void Set( int newValue, StringTags newString )
    {
        if ( type != HUDTypes.IntegerString || intValue != newValue || stringTag != newString )
        {
            type = HUDTypes.IntegerString;
            intValue = newValue;
            stringTag = newString;
            // Format: value stringTag
			HUD.stringBuilder.Length = 0;
			HUD.stringBuilder.Append(intValue).Append(" ").Append(StringTable.Get(stringTag));
			text.text = HUD.stringBuilder.ToString();
        }
    }
    
    /// <summary>
    /// These helpers truncate toward zero. For example, t = 3725.46 gives Hours 1, Minutes 2,
    /// Seconds 5 and Tenths 4.
    /// </summary>
    public static int Hours( float t ) 
    {
        return (int)t / 3600;
    }
    
    public static int Minutes( float t ) 
    {
        return ((int)t/60) % 60;
    }
    
    public static int Seconds( float t ) 
    {
        return (int)t % 60;
    }

    public static int Tenths( float t )
    {
        return (int)(t*10) % 10;
    }
    
    public void SetTime( float newTime )
    {
        // Redraws when the kind changes or the time moves by a second or more; smaller moves
        // redraw only if the last digit shown changes.
        bool set = (type != HUDTypes.Time) || (Mathf.Abs( floatValue - newTime ) >= 1.0f);

        if ( !set )
        {
            // From an hour up only whole seconds are shown, and below that tenths. For example,
            // going from 65.23 to 65.28 keeps tenths at 2 and skips the redraw, while 65.31
            // redraws as 01:05.3.
            if ( newTime >= 3600 ) // seconds
            {
                set = (Seconds(floatValue) != Seconds(newTime));
            }
            else // 10ths of a second
            {
                set = (Tenths(floatValue) != Tenths(newTime));
            }
        }

        if ( set )
        {
            type = HUDTypes.Time;
            floatValue = newTime;
            HUD.stringBuilder.Length = 0;
            if ( floatValue >= 3600 ) // hh:mm:ss
            {                
                HUD.stringBuilder.AppendFormat( "{0:D2}:{1:D2}:{2:D2}", Hours(floatValue), Minutes(floatValue), Seconds(floatValue));
            }
            else // mm:ss.f
            {
                HUD.stringBuilder.AppendFormat( "{0:D2}:{1:D2}.{2:D1}", Minutes(floatValue), Seconds(floatValue), Tenths(floatValue));
            }
            text.text = HUD.stringBuilder.ToString();
        }
    }

    
    public void SetTime( float newTime, float deltaTime )
    {
        // A delta of an hour or more is dropped, and the element switches to the plain time kind.
        if ( deltaTime >= 3600 ) // Delta of an hour or more: show the time only.
        {
            SetTime( newTime );
            return;
        }

        // Unlike the single-value SetTime, this compares exact values, so any change at all
        // redraws.
        if ( type != HUDTypes.TimeDelta || floatValue != newTime || floatValue2 != deltaTime )
        {
            type = HUDTypes.TimeDelta;
            floatValue = newTime;
            floatValue2 = deltaTime;
            
            HUD.stringBuilder.Length = 0;
            
            if ( floatValue >= 3600 ) // hh:mm:ss
            {
                // Deltas over 60 seconds add minutes: for example, 75.5 shows (+01:15.5), while
                // 1.5 shows (+01.5).
                if( deltaTime > 60 ) // display minutes of the delta too.
                {
                    HUD.stringBuilder.AppendFormat( "{0:D2}:{1:D2}:{2:D2} (+{3:D2}:{4:D2}.{5:D1})", Hours(floatValue), Minutes(floatValue), Seconds(floatValue), Minutes(deltaTime), Seconds(deltaTime), Tenths(deltaTime) );
                }
                else
                {
                    HUD.stringBuilder.AppendFormat( "{0:D2}:{1:D2}:{2:D2} (+{3:D2}.{4:D1})", Hours(floatValue), Minutes(floatValue), Seconds(floatValue), Seconds(deltaTime), Tenths(deltaTime) );
                }
            }
            else // mm:ss.f
            {
                if ( deltaTime > 60 ) // display minutes of the delta too.
                {
                    HUD.stringBuilder.AppendFormat( "{0:D2}:{1:D2}.{2:D1} (+{3:D2}:{4:D2}.{5:D1})", Minutes(floatValue), Seconds(floatValue), Tenths(floatValue), Minutes(deltaTime), Seconds(deltaTime), Tenths(deltaTime) );
                }
                else
                {
                    HUD.stringBuilder.AppendFormat( "{0:D2}:{1:D2}.{2:D1} (+{3:D2}.{4:D1})", Minutes(floatValue), Seconds(floatValue), Tenths(floatValue), Seconds(deltaTime), Tenths(deltaTime) );
                }
            }   
            text.text = HUD.stringBuilder.ToString();      
        }
    }

    public void Enable( bool enable )
    { 
        // Nothing happens without a cached Text or when the text is already in the requested
        // state. Otherwise the title is switched to match.
        if ( text && (text.enabled != enable) )
        {
            text.enabled = enable;
            if ( title )
            {
                title.Enable( enable );
            }
        }
    }
}
