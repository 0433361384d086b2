/*
 * Builds an IFormula from a JSON token. It looks up the type named by "FormulaType" in the
 * executing assembly and creates it with its parameterless constructor. It then fills paramList
 * with each "paramList" entry converted to double. The result is null when no such type exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic.CustomFormula {
    public class FormulaFactory {
        public static IFormula CreateFormula(JToken token) {
            string formulaClassName = token.Value<string>("FormulaType");           
            // Matches on the simple class name among types that expose an interface named
            // IFormula, and the first match wins.
            Type formulaType =  (from p in System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
                                 where p.GetInterface("IFormula") != null && p.Name == formulaClassName
                                 select p).FirstOrDefault();
            IFormula formulaMetric = null;
            if (formulaType != null) {
                formulaMetric = Activator.CreateInstance(formulaType) as IFormula;
                formulaMetric.paramList = new List<Double>();
                foreach(JToken JTotoken in token["paramList"].ToArray()){
                    formulaMetric.paramList.Add(JTotoken.ToObject<Double>());
                }
            }
            return formulaMetric;
        }
    }
}
