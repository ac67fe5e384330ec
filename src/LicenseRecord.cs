/*
 * Mutable data record with a parameterless constructor; Hosts stays null until assigned.
 */
namespace BaseDal;

using System;
using System.Collections.Generic;

public class LicenseRecord
{
    public string LicenseTo { get; set; }
    public DateTime ExpirationDate { get; set; }
    public List<string> Hosts { get; set; }

    public LicenseRecord() { }
}
