using Xunit;
public class Smoke
{
    [Fact]
    public void Runs()
    {
        var form = new ProfilesExample.ExampleForm(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "smoke" + System.Guid.NewGuid()));
        form.Show();
        System.Windows.Forms.Application.DoEvents();
        Assert.True(form.Controls.Count > 0);
        form.Close();
    }
}
