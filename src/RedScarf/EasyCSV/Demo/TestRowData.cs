/*
 * Holds one parsed row as public fields. ToString lists every public field by reflection as
 * "name:value" lines, wrapped in a labelled brace block.
 */
using UnityEngine;

namespace RedScarf.EasyCSV.Demo
{
    public class TestRowData
    {
        public string id;
        public string columnName1;
        public string columnName2;
        public string columnName3;
        public string columnName4;
        public int columnName5;
        
        public override string ToString()
        {
            // GetFields returns only public fields, so a new public field shows up in the output
            // without any change here.
            System.Reflection.FieldInfo[] fieldInfos = base.GetType().GetFields();
            string stringMsg = "";
            for(int i = 0 ; i < fieldInfos.Length ; i ++)
            {
                System.Reflection.FieldInfo fieldInfo = fieldInfos[i];
                stringMsg = stringMsg + "    " + fieldInfo.Name + ":" + fieldInfo.GetValue(this) + "\r\n";
            }
            stringMsg = "【TestRowData】\r\n"+"{\r\n" + stringMsg +"}";
            return stringMsg;
        }
    }
}
