namespace PhoneExtender.Models
{
    using PhoneExtender.Views;

    public partial class UpdateModel
    {
        partial void CreateUpdaterWindow()
        {
            this.updaterWindow = new SWUpdateView();
        }
    }
}
