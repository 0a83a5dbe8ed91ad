/*
 * Email origin options numbered from 473220000, so Forward is 473220002.
 */
namespace MobileCrm.Data.Integration;
public enum EmailCreatedAs
{
    Reply = 473220000,
    ReplyAll,
    Forward
}
