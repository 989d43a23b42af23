/*
 * Plain settings record with a single public string field named folder and no behavior.
 */
namespace BradeVo {
  public class SavedSettings { public string folder; }
}
