/*
 * Holds a time of day as an hour and a minute. It can be built from a digit string, from hour and
 * minute counts, or from a DateTime. Equality, hashing and the ordering operators all compare
 * GetAsDateTime values, so two instances match whenever their hours and minutes add up to the same
 * time. The ordering operators return false if either side is null.
 */
using System;
using System.Globalization;

namespace SBO.Businesslogic
{
  public class B1Time : IEquatable<B1Time>
  {
    public B1Time(string timeRepresentation)
    {
      // Padding makes short input usable: "930" becomes "0930", which gives 09 and 30, and ""
      // gives 00:00. Only the first four characters are read, and no range check happens here.
      timeRepresentation = timeRepresentation.PadLeft(4, '0');
      int hours;
      string hoursAsString = timeRepresentation.Substring(0, 2);
      // NumberStyles.None rejects signs and spaces, so "-130" fails on its hours part "-1".
      if (!int.TryParse(hoursAsString, NumberStyles.None, CultureInfo.InvariantCulture, out hours))
      {
          throw new Exception("Could not convert " + hoursAsString + " to hours");
      }

      int minutes;
      string minutesAsString = timeRepresentation.Substring(2, 2);
      if (!int.TryParse(minutesAsString, NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
      {
          throw new Exception("Could not convert " + minutesAsString + " to minutes");
      }

      this.Hour = hours;
      this.Minute = minutes;
    }

    public B1Time(int hour, int minute)
    {
      this.Hour = hour;
      this.Minute = minute;

      // Extra minutes roll into hours, and hours wrap at 24: (23, 75) gives 00:15. Negative values
      // are not normalised, since % keeps the sign.
      while (this.Minute > 59)
      {
        this.Minute = this.Minute - 60;
        this.Hour++;
      }

      this.Hour = this.Hour % 24;
    }

    public B1Time(DateTime timeAsDateTime)
    {
      // Seconds and the date part are dropped.
      this.Hour = timeAsDateTime.Hour;
      this.Minute = timeAsDateTime.Minute;
    }

    public static B1Time GetB1TimeFromString(string stringToTransform)
    {
      // Keeps only digits, so "9:30" becomes "930" and then 09:30. A result outside 0–23 hours or
      // 0–59 minutes throws, for example "25:00".
      string numbersOnly = string.Empty;
      foreach (var c in stringToTransform)
      {
        int integerResult;
        if (int.TryParse(c.ToString(CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out integerResult))
        {
          numbersOnly += c.ToString(CultureInfo.InvariantCulture);
        }
      }

      var result = new B1Time(numbersOnly);
      if (result.Hour > 23 || result.Hour < 0)
      {
        throw new Exception("Invalid time value");
      }

      if (result.Minute > 59 || result.Minute < 0)
      {
        throw new Exception("Invalid time value");
      }

      return result;
    }

    public int Hour { get; set; }
    public int Minute { get; set; }

    /// <summary>
    /// Anchors the time on DateTime.MinValue, so the hours and minutes become one comparable
    /// instant.
    /// </summary>
    public DateTime GetAsDateTime()
    {
      DateTime value = DateTime.MinValue;
      value = value.AddHours(this.Hour);
      return value.AddMinutes(this.Minute);
    }

    public override string ToString()
    {
      // Pads both parts to two digits: 9 and 5 give "09:05".
      return string.Format("{0}:{1}", this.Hour.ToString().PadLeft(2, '0'), this.Minute.ToString().PadLeft(2, '0'));
    }

    public bool Equals(B1Time other)
    {
      if ((object)other == null)
      {
        return false;
      }

      // Optimization for a common success case.
      if ((object)this == other)
      {
        return true;
      }

      // Compares totals, not fields: Hour 1, Minute 0 equals Hour 0, Minute 60 when the latter is
      // set through the properties.
      return GetAsDateTime() == other.GetAsDateTime();
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }

      // Optimization for a common success case.
      if ((object)this == obj)
      {
        return true;
      }

      // If run-time types are not exactly the same, return false.
      if (obj.GetType() != this.GetType())
      {
        return false;
      }

      // Return true if the fields match.
      return Equals((B1Time)obj);
    }

    public override int GetHashCode()
    {
      // The hash follows the same projection, which keeps it consistent with Equals.
      return GetAsDateTime().GetHashCode();
    }

    public static bool operator ==(B1Time x, B1Time y)
    {
      // If both are null, or both are same instance, return true.
      if ((object)x == (object)y)
      {
        return true;
      }

      // If one is null, but not both, return false.
      if ((object)x == null)
      {
        return false;
      }

      // Here x is non-null, and x.Equals(null) returns false.
      return x.Equals(y);
    }

    public static bool operator !=(B1Time x, B1Time y)
    {
      // If both are null, or both are same instance, return false.
      if ((object)x == (object)y)
      {
        return false;
      }

      // If one is null, but not both, return true.
      if ((object)x == null || (object)y == null)
      {
        return true;
      }

      return !x.Equals(y);
    }

    public static bool operator >(B1Time x, B1Time y)
    {
      // Null on either side makes every ordering operator false, so x <= null and x > null are
      // both false.
      if ((object)x == null || (object)y == null)
      {
        return false;
      }

      return x.GetAsDateTime() > y.GetAsDateTime();
    }

    public static bool operator <(B1Time x, B1Time y)
    {
      if ((object)x == null || (object)y == null)
      {
        return false;
      }

      return x.GetAsDateTime() < y.GetAsDateTime();
    }

    public static bool operator >=(B1Time x, B1Time y)
    {
      if ((object)x == null || (object)y == null)
      {
        return false;
      }

      return x.GetAsDateTime() >= y.GetAsDateTime();
    }

    public static bool operator <=(B1Time x, B1Time y)
    {
      if ((object)x == null || (object)y == null)
      {
        return false;
      }

      return x.GetAsDateTime() <= y.GetAsDateTime();
    }
  }
}
