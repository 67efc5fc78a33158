/*
 * Turns a list of name/value parameter rows into a ServerVariableModel. Each row is matched to the
 * ServerVariableModel property whose name equals its param_name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Models;

public class MiniInstallItemModel
{
    public string param_name { get; set; }

    public string param_value { get; set; }

    public string remark { get; set; }
}

public class MiniInstallModel
{
    public List<MiniInstallItemModel> data { get; set; }

    private ServerVariableModel _serverVariable;

    public ServerVariableModel ServerVariable
    {
        get
        {
            // Built once and cached. If data is null, nothing is built and null is returned, and
            // later changes to data are not reflected.
            if (_serverVariable == null && data != null)
            {
                _serverVariable = new ServerVariableModel();
                var prolist = _serverVariable.GetType().GetProperties();
                foreach (var item in prolist)
                {
                    if (item.Name == "certificate_Password")
                    {
                        continue;
                    }
                    // The name match is exact and case-sensitive. A missing row yields null, which
                    // the api_ssl2 and app_skey setters ignore, so those two keep their defaults.
                    var val = data.FirstOrDefault(x => x.param_name.Equals(item.Name))?.param_value;
                    item.SetValue(_serverVariable, val);
                }
            }
            return _serverVariable;
        }
    }
}
