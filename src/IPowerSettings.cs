/*
 * Contract for reading power setting records and writing uint values per plan.
 */
namespace DallaRio {
public interface IPowerSettings{ PowerSettingRecord Read(string setting,string plan=null); void Write(string plan,string setting,uint value); }
}
