/*
 * Builds a flat user record of ten string properties by reflection, from either a DirectoryEntry's
 * lowercase attributes or a UserPrincipal's same-named properties, and can return its lowercase
 * property names or an indented JSON form. Both constructors loop over this class's own
 * properties, so a new property joins every path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

using Newtonsoft.Json;

namespace ADBusinessLogic.Library
{
  [Serializable()]
  public class User
  {
    public string distinguishedname { get; set; }
    public string Mail             { get; set; }
    public string objectguid       { get; set; }
    public string displayname      { get; set; }
    public string givenname        { get; set; }
    public string sn               { get; set; }
    public string homedirectory    { get; set; }
    public string samaccountname   { get; set; }
    public string userprincipalname   { get; set; }
    public string whenchanged      { get; set; }



    public User() : base()
    { }

    public User(DirectoryEntry de) : this()
    {
      // Each property name is lowercased to form the attribute key, so Mail reads the mail
      // attribute, and only the first value of a multi-valued attribute is kept.
      foreach (var propInfo in this.GetType().GetProperties())
      {
        switch (propInfo.Name.ToLower())
        {
          // objectguid is stored as bytes and rendered as a Guid string; this case has no catch,
          // so an entry without the attribute throws from the constructor.
          case "objectguid":
            propInfo.SetValue(this, (new Guid((byte[])de.Properties[propInfo.Name.ToLower()][0])).ToString());
            break;                         
          case "objectsid":                
            propInfo.SetValue(this, (new SecurityIdentifier((byte[])de.Properties[propInfo.Name.ToLower()][0], 0)).ToString());
            break;                         
          default:                         
            // A missing attribute throws on index zero and is swallowed, leaving the property
            // null.
            try
            {
              propInfo.SetValue(this, de.Properties[propInfo.Name.ToLower()][0].ToString());
            }
            catch{}
            break;

        }
      }
    }

    public User(System.DirectoryServices.AccountManagement.UserPrincipal up) : this()
    {
      try
      {
        PropertyInfo[] userProps = this.GetType().GetProperties();
        foreach (PropertyInfo userprop in userProps)
        {
          // Properties are matched to the principal's public properties by case-insensitive name;
          // one with no counterpart stays null, as does one whose principal value is null.
          var pInfos = up.GetType().GetProperties().Where(p => p.Name.ToLower() == userprop.Name.ToLower());
          if (pInfos != null && pInfos.Count()>0)
          {
            var pInfo = pInfos.First();
            if (pInfo.Name.ToLower() == "objectsid")
            {
              userprop.SetValue(this, (new SecurityIdentifier((byte[])pInfo.GetValue(up), 0)).ToString());
            }
            else
            {
              userprop.SetValue(this, pInfo.GetValue(up)?.ToString());
            }
          }

        }
      }
      catch (Exception ex)
      {
        throw ex;
      }

    }

    /// <summary>
    /// Returns the lowercased property names, the same keys the DirectoryEntry constructor looks
    /// up.
    /// </summary>
    public string[] GetProperties()
    {
      List<string> props = new List<string>();
      foreach (PropertyInfo propInfo in this.GetType().GetProperties())
      {
        props.Add(propInfo.Name.ToLower());
      }
      return props.ToArray();
    }

    /// <summary>
    /// Builds a json string containing keys that correspond to the properties of the object.
    /// </summary>
    public string GetSerialize()
    {
      // Keys keep the property casing, so Mail stays Mail, and unset properties appear as null.
      return JsonConvert.SerializeObject(this, Formatting.Indented);
    }
  }
}
