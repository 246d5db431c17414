// Stand-in for the signing app eImzaDesktop.jar, a separate program not in this repository:
// prints the arguments it got and keeps running until it is ended.
public class EImzaDesktop {
    public static void main(String[] args) throws InterruptedException {
        System.out.println("eImzaDesktop started: " + String.join(" ", args));
        Thread.currentThread().join();
    }
}
