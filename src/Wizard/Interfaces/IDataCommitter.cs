/*
 * Single-method contract for an object that commits its data on request.
 */
namespace ZalroRia.Wizard.Interfaces;

public interface IDataCommitter
{
    void CommitData();
}
