/*
 * Contract for reading, writing and restoring registry values through spec and record types.
 */
namespace DallaRio {
public interface IRegistryStore{ RegRecord Read(RegSpec s); void Write(RegSpec s); void Restore(RegRecord r); }
}
