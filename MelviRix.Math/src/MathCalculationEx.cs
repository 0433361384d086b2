/*
 * Adds to the base math calculation every function type in the executing assembly that implements
 * IFunction, has a non-empty name and passes the category filter, and keeps a per-tag list cache.
 * Setup runs the base setup and builds that list. It then assigns the given data access to each
 * function's context and registers each function with the calculator in sorted order.
 * MakeFunctionList rebuilds the list and appends it to the base list without registering it.
 * ResetMath needs the list to exist, so Setup or MakeFunctionList must run before it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelviRix.Math
{
    public class MathCalculationEx : MathCalculation
    {
        public List<IFunction> ExtFunctionList { get; private set; }

        /// <summary>
        /// TLOG流量计算缓存
        /// Key为TAG序号
        /// </summary>
        public Dictionary<int, List<double>> TLogCalcDict { get; set; } = new Dictionary<int, List<double>>();

        public int TLogTime { get; set; } = 3600;

        public MathCalculationEx()
            : base(true)
        {
            // The engine is kept in the inherited calculator field, which CreateExtFunctionList
            // hands to each function's context, so RegisteFunction adds functions to this engine.
            calculator = new Jace.CalculationEngine(System.Globalization.CultureInfo.CurrentCulture,
                Jace.Execution.ExecutionMode.Interpreted, true, false,
                false, true, true, true);
            TLogTime = 3600;
            TLogCalcDict = new Dictionary<int, List<double>>();
        }

        public override void Setup(List<TagConfig> tagList, IDataAccess dataAccess, TLOGCalculation tlogCalc, AlarmCalculator alarmCalc, int mathTagIndexOffset)
        {
            base.Setup(tagList, dataAccess, tlogCalc, alarmCalc, mathTagIndexOffset);
            CreateExtFunctionList();
            foreach (IFunction func in ExtFunctionList)
            {
                // Reassigns the data access from the Setup argument, since the context was built
                // from the inherited dataAccess member.
                func.Context.DataAccess = dataAccess;
            }
            RegisteExtFunctionList();
        }

        public override List<IFunction> MakeFunctionList()
        {
            List<IFunction> funcList = new List<IFunction>();

            funcList = base.MakeFunctionList();
            // Builds a fresh set of function instances and replaces any list made by Setup; these
            // new instances are returned but not registered.
            CreateExtFunctionList();
            funcList.AddRange(ExtFunctionList);
            return funcList;
        }

        public override void ResetMath()
        {
            base.ResetMath();
            foreach (IFunction func in ExtFunctionList)
            {
                func.Reset();
            }
            ResetTlog();
        }

        private void CreateExtFunctionList()
        {
            ExtFunctionList = new List<IFunction>();
            MathContext context = new MathContext()
            {
                Calculator = calculator,
                FuncList = ExtFunctionList,
                DataAccess = dataAccess
            };
            Type[] types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            for (int i = 0; i < types.Length; i++)
            {
                // Matching is by interface name, and each match must be creatable with no
                // arguments for Activator.CreateInstance to succeed.
                if (types[i].GetInterface("IFunction") != null)
                {
                    IFunction func = Activator.CreateInstance(types[i]) as IFunction;
                    if (func != null && func.Name.Length > 0 && CheckFunctionCategory(func.Category))
                    {
                        func.Context = context;
                        func.Initialize();
                        ExtFunctionList.Add(func);
                    }
                }
            }
            // Sorts by Category, then OrderNo. REFR_COC, TEMP_EVEN and TEMP_FLUT are all CVC with
            // OrderNo 1, so List.Sort gives them no defined order among themselves.
            ExtFunctionList.Sort(new Comparison<IFunction>((func1, func2) =>
            {
                int temp = func1.Category.CompareTo(func2.Category);
                if (temp == 0)
                {
                    temp = func1.OrderNo.CompareTo(func2.OrderNo);
                }
                return temp;
            }));
        }

        private void RegisteExtFunctionList()
        {
            foreach (IFunction func in ExtFunctionList)
            {
                func.RegisteFunction();
            }
        }

        private void ResetTlog()
        {
            // Values are replaced while iterating a copy of Keys, so entries stay registered and their data
            // is cleared.
            foreach (int key in new List<int>(TLogCalcDict.Keys))
            {
                TLogCalcDict[key] = new List<double>();
            }
        }

        private bool CheckFunctionCategory(string category)
        {
            // Empty categories and the TestGroup category are excluded. The CVC functions
            // (REFR_COC, TEMP_EVEN, TEMP_FLUT) stay in, since only this list registers them.
            bool result = category.Length > 0;
            if (result)
            {
                result = category != "TestGroup";
            }
            return result;
        }

        public void RegisteTLOG(int tagIndex)
        {
            // Registering a tag index a second time keeps the existing list and its data.
            if (!TLogCalcDict.ContainsKey(tagIndex))
            {
                TLogCalcDict.Add(tagIndex, new List<double>());
            }
        }
    }
}
